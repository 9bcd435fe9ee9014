/*
 * Emits MC7plus instructions for scalar type conversions, for turning a single character into a
 * string, and for bit rotates and shifts. Each path loads its operands through
 * EmitTcsAndLoadValue, creates a result value and appends an instruction tagged with the current
 * SequenceUid. CreateScalarConvert picks an operator by matching the source and target type
 * categories, and it throws BuilderException when no case matches. The four public rotate and
 * shift methods follow one pattern inside AddSequence and differ only in the operator they emit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    /// <inheritdoc />
    internal partial class BasicBlockBuilder : IBasicBlockBuilder
    {
        [NotNull]
        private IValue CreateScalarConvert(
            IType resultType,
            IType inputType,
            IValue inputValue)
        {
            // The result value is created once, before any case is chosen, and every successful
            // branch writes into and returns this same value.
            IValue result = CreateValue(resultType);
            IMC7plusType fromType = inputType.AsMC7plusType();
            IMC7plusType toType = resultType.AsMC7plusType();

            IValue CreateConvertInstruction(
                PlusOperator plusOperator,
                bool unordered)
            {
                // The unordered flag switches both sides together: OpCast paths pass true and use
                // the unordered plus types, while OpConvert and OpRoundUp paths pass false and use
                // the ordered ones.
                PlusType toPlusType = unordered ? toType.UnorderedPlusType : toType.OrderedPlusType;
                PlusType fromPlusType = unordered ? fromType.UnorderedPlusType : fromType.OrderedPlusType;
                Instructions
                    .Add(
                        SequenceUid,
                        plusOperator,
                        toPlusType)
                    .WithOperand(result)
                    .WithOperand(fromPlusType)
                    .WithOperand(inputValue);
                return result;
            }

            // Builds a select: operand order is result, condition, false value, true value, so a
            // false input yields 0 and a true input yields 1. The two constants come from two-byte
            // ushort values of 0 and 1.
            IValue CreateSelInstruction(IType unorderedResultType)
            {
                IValue falseImmediate = Function.CreateImmediate(unorderedResultType, BitConverter.GetBytes((ushort) 0));
                IValue trueImmediate = Function.CreateImmediate(unorderedResultType, BitConverter.GetBytes((ushort) 1));
                // Inputs for which IsBBool holds use OpLdBool; every other condition uses
                // OpReplaceIf with the same operand layout.
                PlusOperator plusOperatorReplaceIf = inputValue.IsBBool()
                    ? PlusOperator.OpLdBool
                    : PlusOperator.OpReplaceIf;
                Instructions
                    .Add(
                        SequenceUid,
                        plusOperatorReplaceIf,
                        toType.UnorderedPlusType)
                    .WithOperand(result)
                    .WithOperand(inputValue)
                    .WithOperand(falseImmediate)
                    .WithOperand(trueImmediate);
                return result;
            }

            // The local functions capture inputValue as a variable, and none of them has been
            // called yet, so reassigning it here makes every emitted instruction use the loaded
            // value.
            inputValue = EmitTcsAndLoadValue(inputValue);

            // source: mc7+ conv instruction table

            switch (fromType, toType)
            {
                // Real to any integer rounds with OpRoundUp. No later case matches real to int, so
                // this is the only path for that pair.
                case ({ IsAnyReal: true }, { IsAnyInt: true }):
                    return CreateConvertInstruction(
                        PlusOperator.OpRoundUp,
                        false);

                case ({ IsAnyReal: true }, { IsAnyReal: true }):
                case ({ IsAnyInt: true }, { IsAnyReal: true }):
                case ({ IsAnyInt: true }, { IsAnyInt: true }):
                case ({ IsAnyChar: true }, { IsAnyChar: true }):
                // Character to integer is allowed only when the target is IntU8; any other integer
                // target falls through to the exception.
                case ({ IsAnyChar: true }, { IsAnyInt: true, PlusType: PlusType.IntU8 }):
                    return CreateConvertInstruction(
                        PlusOperator.OpConvert,
                        false);

                // Char converts to any bit type except Bool. WChar also excludes Byte, so WChar to
                // Byte and WChar to Bool reach no case and throw.
                case ({ IsAnyChar: true, PlusType: PlusType.Char }, { IsAnyBit: true })
                    when toType.PlusType != PlusType.Bool:
                case ({ IsAnyChar: true, PlusType: PlusType.WChar }, { IsAnyBit: true })
                    when toType.PlusType != PlusType.Bool && toType.PlusType != PlusType.Byte:
                    return CreateConvertInstruction(
                        PlusOperator.OpConvert,
                        false);

                // Real and LReal are reinterpreted by OpCast only into the bit type of matching
                // size: Real to DWord and LReal to LWord. Other bit targets, such as Real to Word,
                // throw.
                case ({ IsAnyReal: true, PlusType: PlusType.Real }, { IsAnyBit: true, PlusType: PlusType.DWord }):
                case ({ IsAnyReal: true, PlusType: PlusType.LReal }, { IsAnyBit: true, PlusType: PlusType.LWord }):
                    return CreateConvertInstruction(
                        PlusOperator.OpCast,
                        true);

                // Must come before the general bit-to-int case below so that a Bool source becomes
                // 0 or 1 via select instead of a cast. The select type keeps the target's bit size
                // but uses its unordered plus type.
                case ({ IsAnyBit: true, PlusType: PlusType.Bool }, { IsAnyInt: true }):
                    return CreateSelInstruction(
                        new MC7plusType(
                            toType.UnorderedPlusType,
                            toType.BitSize));

                // Bool to a non-Bool bit type also selects 0 or 1, typed directly as the target.
                // Bool to Bool matches no case here and is left to the exception.
                case ({ IsAnyBit: true, PlusType: PlusType.Bool }, { IsAnyBit: true })
                    when toType.PlusType != PlusType.Bool:
                    return CreateSelInstruction(toType);

                // Byte to Char and Word to WChar use an ordinary convert rather than a cast.
                case ({ IsAnyBit: true, PlusType: PlusType.Byte }, { IsAnyChar: true, PlusType: PlusType.Char }):
                case ({ IsAnyBit: true, PlusType: PlusType.Word }, { IsAnyChar: true, PlusType: PlusType.WChar }):
                    return CreateConvertInstruction(
                        PlusOperator.OpConvert,
                        false);

                // Integer to a non-Bool bit type reinterprets the bits with OpCast. Integer to
                // Bool has no case and throws.
                case ({ IsAnyInt: true }, { IsAnyBit: true })
                    when toType.PlusType != PlusType.Bool:
                    return CreateConvertInstruction(
                        PlusOperator.OpCast,
                        true);

                // A non-Bool bit value becomes Bool by reading bit 0 with OpGetBit and an IntU8
                // index of 0. For example, a Word 0x0002 gives false and 0x0003 gives true.
                case ({ IsAnyBit: true }, { IsAnyBit: true, PlusType: PlusType.Bool })
                    when fromType.PlusType != PlusType.Bool:
                    Instructions
                        .Add(
                            SequenceUid,
                            PlusOperator.OpGetBit,
                            default(PlusType))
                        .WithOperand(result)
                        .WithOperand(fromType.UnorderedPlusType)
                        .WithOperand(inputValue)
                        .WithOperand(PlusType.IntU8)
                        .WithOperand(Immediate.Create(PlusType.IntU8, 0));
                    return result;

                // Because the Bool cases above already matched, these cases see only non-Bool bit
                // sources. They cover bit to bit, DWord to Real, LWord to LReal and bit to
                // integer, and all are unordered casts.
                case ({ IsAnyBit: true }, { IsAnyBit: true })
                    when fromType.PlusType != PlusType.Bool:
                case ({ IsAnyBit: true, PlusType: PlusType.DWord }, { IsAnyReal: true, PlusType: PlusType.Real }):
                case ({ IsAnyBit: true, PlusType: PlusType.LWord }, { IsAnyReal: true, PlusType: PlusType.LReal }):
                case ({ IsAnyBit: true }, { IsAnyInt: true }):
                    return CreateConvertInstruction(
                        PlusOperator.OpCast,
                        true);
            }

            // Reached by any pair no case accepts, for example Real to Bool or Int to Bool.
            throw new BuilderException($"Cannot convert from {inputType.Name} to {resultType.Name}");
        }

        /// <summary>
        /// An immediate character is folded into a constant one-character string in immediate
        /// memory, and no instruction is emitted. Any other value gets a local one-character
        /// string, which an OpMem copy fills at run time. The string type is chosen from the
        /// destination's character plus type.
        /// </summary>
        [NotNull]
        private IValue CreateConvertCharToString(
            [NotNull] IMC7plusString destStringType,
            [NotNull] IMC7PlusValue inputValue)
        {
            IMC7plusString allocateType = TypeSystem.GetOneCharString(destStringType.CharType.PlusType);

            if (inputValue is Immediate immediate)
            {
                // The initializer takes the immediate's raw bytes with a length of 1, so the
                // constant string already holds the character.
                StringInitializer initializer = new StringInitializer(inputValue.Type, 1, immediate.Bytes);
                return Function.ImmediateMemory.Allocate(allocateType, initializer);
            }
            else
            {
                // Starts with no character bytes; the content is written only by the OpMem
                // instruction below.
                StringInitializer initializer = new StringInitializer(inputValue.Type, 1, Array.Empty<byte>());

                inputValue = EmitTcsAndLoadValue(inputValue).AsMC7plusValue();
                IMC7PlusValue ret = Function.LocalMemory.Allocate(allocateType, initializer);
                // Operand layout: the destination string loaded from the new local, then the
                // loaded character as source, then an IntU16 element count of 1, so exactly one
                // character is copied.
                Instructions.Add(
                        SequenceUid,
                        PlusOperator.OpMem,
                        default(PlusType))
                    .WithType(destStringType)
                    .WithOperand(LoadValue(ret))
                    .WithType(destStringType.CharType)
                    .WithOperand(inputValue)
                    .WithOperand(PlusType.IntU16)
                    .WithOperand(Immediate.Create(PlusType.IntU16, 1));
                // Returns the memory value, not the loaded one, so callers see the string's
                // storage.
                return ret;
            }
        }
        
        /// <summary>
        /// Rotate <c>inputValue</c> (of type <c>inputType</c>) left (towards higher bit indizes) by the bit
        /// count specified by <c>countValue</c> (of type <c>countType</c>), producing the result of the expression.
        /// The overflowing bits will be shifted in on the right-hand side.
        /// </summary>
        public IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            // Both operands are loaded inside the callback before the result is created. The
            // instruction type is the input's unordered plus type, while the count keeps its own
            // PlusType, so the count may have a different width from the input.
            return AddSequence(() =>
            {
                (inputValue, countValue) = EmitTcsAndLoadValue(inputValue, countValue);
                
                IValue result = CreateValue(inputType);
                Instructions.Add(
                        SequenceUid,
                        PlusOperator.OpRotl,
                        inputType.AsMC7plusType().UnorderedPlusType)
                    .WithOperand(result)
                    .WithOperand(inputValue)
                    .WithOperand(countType.AsMC7plusType().PlusType)
                    .WithOperand(countValue);
                return result;
            });
        }
        
        /// <summary>
        /// Rotate <c>inputValue</c> (of type <c>inputType</c>) right (towards lower bit indizes) by the bit
        /// count specified by <c>countValue</c> (of type <c>countType</c>), producing the result of the expression.
        /// The overflowing bits will be shifted in on the left-hand side.
        /// </summary>
        public IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            // Same layout as the left rotate, with OpRotr as the operator.
            return AddSequence(() =>
            {
                (inputValue, countValue) = EmitTcsAndLoadValue(inputValue, countValue);
                
                IValue result = CreateValue(inputType);
                Instructions.Add(
                        SequenceUid,
                        PlusOperator.OpRotr,
                        inputType.AsMC7plusType().UnorderedPlusType)
                    .WithOperand(result)
                    .WithOperand(inputValue)
                    .WithOperand(countType.AsMC7plusType().PlusType)
                    .WithOperand(countValue);
                return result;
            });
        }

        /// <summary>
        /// Shift <c>inputValue</c> (of type <c>inputType</c>) left (towards higher bit indizes) by the bit
        /// count specified by <c>countValue</c> (of type <c>countType</c>), producing the result of the expression.
        /// The overflowing bits will be discarded and zeros will be shifted in on the right-hand side.
        /// </summary>
        public IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            // Same operand layout as the rotates (result, input, count type, count), with OpSl as
            // the operator.
            return AddSequence(() =>
            {
                (inputValue, countValue) = EmitTcsAndLoadValue(inputValue, countValue);
                
                IValue result = CreateValue(inputType);
                Instructions.Add(
                        SequenceUid,
                        PlusOperator.OpSl,
                        inputType.AsMC7plusType().UnorderedPlusType)
                    .WithOperand(result)
                    .WithOperand(inputValue)
                    .WithOperand(countType.AsMC7plusType().PlusType)
                    .WithOperand(countValue);
                return result;
            });
        }

        /// <summary>
        /// Shift <c>inputValue</c> (of type <c>inputType</c>) right (towards lower bit indizes) by the bit
        /// count specified by <c>countValue</c> (of type <c>countType</c>), producing the result of the expression.
        /// The overflowing bits will be discarded and zeros will be shifted in on the left-hand side.
        /// </summary>
        public IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            // Same operand layout as the left shift, with OpSr as the operator.
            return AddSequence(() =>
            {
                (inputValue, countValue) = EmitTcsAndLoadValue(inputValue, countValue);
                
                IValue result = CreateValue(inputType);
                Instructions.Add(
                        SequenceUid,
                        PlusOperator.OpSr,
                        inputType.AsMC7plusType().UnorderedPlusType)
                    .WithOperand(result)
                    .WithOperand(inputValue)
                    .WithOperand(countType.AsMC7plusType().PlusType)
                    .WithOperand(countValue);
                return result;
            });
        }
    }
}
