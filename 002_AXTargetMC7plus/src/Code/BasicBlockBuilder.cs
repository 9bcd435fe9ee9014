/*
 * Builds the instruction list of one basic block for the MC7plus target. Each arithmetic and
 * conversion method passes a lambda to AddSequence. Inside the lambda, operands go through
 * EmitTcsAndLoadValue, a result value is made with CreateValue, and one instruction tagged with
 * SequenceUid is appended to the buffered Instructions, with the result value returned.
 * CreateConvert picks its path by pattern matching on the pair of result and input types. It sends
 * each pair to a cast, an array-bounds helper or CreateScalarConvert, hands the input back
 * unchanged, or throws.
 */
using System;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Extensions;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    internal partial class BasicBlockBuilder : IBasicBlockBuilder
    {
        [NotNull] private IMC7plusTypeSystem TypeSystem { get; }
        /// <summary>
        /// Read through Function on every access; the debug-info builder given to the constructor
        /// is not kept in a field.
        /// </summary>
        [CanBeNull] private ICodeBodyDIBuilder DebugInfoBuilder => Function.CodeBodyDIBuilder;
        [NotNull] private Intrinsics Intrinsics { get; }

        [NotNull] private IMC7plusFunction Function { get; }
        [NotNull] private IMC7PlusLabel Mc7PlusLabel { get; }
        /// <summary>
        /// Every instruction emitted by the Create methods is appended here, keyed by the current
        /// SequenceUid.
        /// </summary>
        [NotNull] private BufferedExchanger Instructions { get; } = new BufferedExchanger();

        [CanBeNull] private IBasicBlock BasicBlock { get; set; }
        /// <summary>
        /// Starts true for a new builder and can be set from outside.
        /// </summary>
        public bool FirstInstruction { get; set; } = true;
        private bool Finished { get; set; }

        public BasicBlockBuilder([NotNull] IMC7plusTypeSystem typeSystem, [CanBeNull] ICodeBodyDIBuilder debugInfoBuilder,
            [NotNull] Intrinsics intrinsics, [NotNull] IMC7plusFunction function, [NotNull] IMC7PlusLabel label)
        {
            TypeSystem = typeSystem;
            Intrinsics = intrinsics;

            Function = function;
            Mc7PlusLabel = label;
        }

        public ILabel Label => Mc7PlusLabel;

        /// <summary>
        /// The type is ignored, so every call returns the same shared null value whatever type is
        /// asked for.
        /// </summary>
        public IValue CreateNullValue(IType type)
            => NullValue.Instance;

        public IValue CreateAdd(IType type, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);
                var temp = CreateValue(type);
                // Operands are ordered result, left, right. Add and Sub take AdditivePlusType,
                // while Mul, Div and Mod take PlusType.
                Instructions.Add(SequenceUid, PlusOperator.Add, type.AsMC7plusType().AdditivePlusType).WithOperand(temp).WithOperand(lhs).WithOperand(rhs);
                return temp;
            });

        public IValue CreateSub(IType type, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);
                var temp = CreateValue(type);
                Instructions.Add(SequenceUid, PlusOperator.Subtract, type.AsMC7plusType().AdditivePlusType).WithOperand(temp).WithOperand(lhs).WithOperand(rhs);
                return temp;
            });

        public IValue CreateMul(IType type, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);
                var temp = CreateValue(type);
                Instructions.Add(SequenceUid, PlusOperator.Multiply, type.AsMC7plusType().PlusType).WithOperand(temp).WithOperand(lhs).WithOperand(rhs);
                return temp;
            });

        public IValue CreateDiv(IType type, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);
                var temp = CreateValue(type);
                Instructions.Add(SequenceUid, PlusOperator.Divide, type.AsMC7plusType().PlusType).WithOperand(temp).WithOperand(lhs).WithOperand(rhs);
                return temp;
            });

        public IValue CreateMod(IType type, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);
                var temp = CreateValue(type);
                Instructions.Add(SequenceUid, PlusOperator.Modulus, type.AsMC7plusType().PlusType).WithOperand(temp).WithOperand(lhs).WithOperand(rhs);
                return temp;
            });

        public IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs) =>
            AddSequence(() =>
            {
                // The instruction's type comes from the result type, and the exponent's PlusType
                // chooses which power operator is used.
                var resultPlusType = resultType.AsMC7plusType().PlusType;
                var exponentType = rhsType.AsMC7plusType().PlusType;
                (var inBase, var power) = EmitTcsAndLoadValue(lhs, rhs);
                var result = CreateValue(resultType);
                // An integer exponent of any width or sign selects Power_II, which also carries
                // the exponent type as an operand; for example, an exponent of type UInt16 adds
                // PlusType.UInt16 before the power value. A Real or LReal exponent selects
                // Power_RR without that operand, and any other type throws.
                switch (exponentType)
                {
                    case PlusType.Int8:
                    case PlusType.Int16:
                    case PlusType.Int32:
                    case PlusType.Int64:
                    case PlusType.UInt8:
                    case PlusType.UInt16:
                    case PlusType.UInt32:
                    case PlusType.UInt64:
                        Instructions.Add(SequenceUid, PlusOperator.Power_II, resultPlusType).WithOperand(result).WithOperand(inBase).WithOperand(exponentType).WithOperand(power);
                        break;
                    case PlusType.Real:
                    case PlusType.LReal:
                        Instructions.Add(SequenceUid, PlusOperator.Power_RR, resultPlusType).WithOperand(result).WithOperand(inBase).WithOperand(power);
                        break;
                    default:
                        throw new BuilderException($"Can't create POW_I/R with the exponent type: {rhsType.Name}");
                }
                return result;
            });

        public IValue CreateConvert(IType resultType, IType inputType, IValue inputValue) =>
            AddSequence(() =>
            {
                var value = inputValue.AsMC7plusValue();

                // Equal types emit nothing and return the original value, not the converted one
                // made above.
                if (resultType.Equals(inputType))
                {
                    return inputValue;
                }

                switch (resultType, inputType)
                {
                    // An interface descriptor held by value on either side breaks out of the
                    // switch and reaches the exception at the end.
                    case (MC7plusInterfaceDescriptor _, _):
                    case (_, MC7plusInterfaceDescriptor _):
                        break;

                    // Pointer-to-interface to pointer-to-interface; both pointees are unwrapped
                    // and passed to the cast.
                    case (MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor resultInterface},
                          MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor sourceInterface}):
                        return CreateCastInterfaceToInterface(resultInterface, sourceInterface, value);

                    // A struct with a non-null ClassDescriptor is cast to a pointer to the target
                    // interface.
                    case (MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor resultInterface},
                          IMC7plusStruct {ClassDescriptor: {}} sourceStruct):
                        return CreateCastClassToInterface(resultInterface, sourceStruct, value);

                    // Pointers between structs need no instruction; the input value is returned as
                    // is.
                    case (MC7plusPointerType {Pointee: MC7plusStruct _}, MC7plusPointerType {Pointee: MC7plusStruct _}):
                        return inputValue;

                    case (MC7plusPointerType {Pointee: MC7plusUnboundArray _}, MC7plusPointerType {Pointee: IMC7plusArray sourceArray}):
                        // A source of persistent reference type is first passed through
                        // ReincarnateReference, and the result is then given bounds.
                        var sourceValue = value.Type is MC7plusPersRefType
                            ? ReincarnateReference(value.Type, value)
                            : value;

                        return CreateAndSetArrayBounds(sourceValue, sourceArray);

                    // Converting an interface pointer back to a struct is not handled here and
                    // falls through to the exception.
                    case (IMC7plusStruct _, MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor _}):
                        break;

                    // ToString(char) -- comparison through '==' is required here, since the input type for the
                    // conversion could be an enum derived from char
                    case (IMC7plusString resultString, IMC7plusType sourceType) when resultString.CharType == sourceType:
                        return CreateConvertCharToString(resultString, inputValue.AsMC7plusValue());

                    // Reached only by pairs that no earlier case matched, so the char-to-string
                    // guard above takes precedence.
                    case (IMC7plusType _, IMC7plusType _):
                    {
                        // Among complex inputs, a bound array converted to an unbound array gets
                        // its bounds set. Struct-to-struct, array-to-array and string-to-string
                        // pairs return the input. Other complex pairs go on to the scalar
                        // conversion.
                        if (inputType.AsMC7plusType().IsComplex)
                        {
                            switch (resultType, inputType)
                            {
                                case (MC7plusUnboundArray _, IMC7plusArray sourceArray):
                                    return CreateAndSetArrayBounds(inputValue, sourceArray);
                                case (IMC7plusStruct _, IMC7plusStruct _):
                                case (IMC7plusArray _, IMC7plusArray _):
                                case (IMC7plusString _, IMC7plusString _):
                                    return inputValue;
                            }
                        }

                        return CreateScalarConvert(resultType, inputType, inputValue);
                    }
                }

                // Reached by the break cases and by any type pair that is not two IMC7plusType
                // values.
                throw new BuilderException($"Cannot convert from {inputType.Name} to {resultType.Name}");
            });
    }
}
