/*
 * Builds boolean results for reference comparisons: interface references, memory references, and
 * null tests. Memory references go through condition(), which first turns any operand that is not
 * already a persistent reference into one held in a local buffer. It then loads the signature,
 * area, block number and offset members of both operands and emits one Equal instruction per
 * member pair. Interface comparisons instead strip persistent wrappers with
 * conditionRemoveInterface and call an intrinsic. The ConditionContext is passed by ref so the
 * helpers can replace its lhs and rhs in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using AX.MC7plus.Assembler;
using AX.MC7plus.BinaryExchange;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    internal partial class BasicBlockBuilder : IBasicBlockBuilder
    {
        /// <summary>
        /// Interface references are compared by the intrinsic; persistent ones are first loaded
        /// as native pointers to their descriptor instance.
        /// </summary>
        private IValue CompareFBInterfacePointees(IMC7PlusValue lhs, IMC7PlusValue rhs, PlusCondition condition)
        {
            // Both operands are rewritten inside the context, so the intrinsic receives the
            // reincarnated values rather than the original arguments.
            var context = new ConditionContext { builder = this, condition = condition, lhs = lhs, rhs = rhs };
            conditionRemoveInterface(ref context.lhs, ref context);
            conditionRemoveInterface(ref context.rhs, ref context);
            IValue equal = CreateCall(Intrinsics.GetReferenceEquals4Interfaces(),
                new Argument[] { new("lhs", context.lhs), new("rhs", context.rhs) });
            // Any condition other than Equal gets the negated intrinsic result.
            return condition == PlusCondition.Equal ? equal : CreateBitwiseNegation(TypeSystem.Bool, equal);
        }

        /// <summary>
        /// condition() negates for UnequalOrEqual, so NotEqual is passed on as that.
        /// </summary>
        private IValue CompareMemPointers(IMC7PlusValue lhs, IMC7PlusValue rhs, PlusCondition condition)
        {
            // Only NotEqual is remapped; every other condition, including Equal, reaches
            // condition() unchanged.
            var context = new ConditionContext
            {
                builder = this, condition = condition == PlusCondition.NotEqual ? PlusCondition.UnequalOrEqual : condition, lhs = lhs, rhs = rhs
            };
            return this.condition(ref context);
        }

        /// <summary>
        /// A persistent reference is loaded as a native pointer only (no region copy) before the
        /// null test.
        /// </summary>
        private IValue CompareNullPointers(IMC7PlusValue value, PlusCondition condition)
        {
            NativeSlot pointer = value.Type is MC7plusPersRefType refType
                ? ReincarnateReference(refType, value, 0u)
                : ToNativePointerWithOffset(value);
            IValue notNull = CreateIsNativePointerNotNull(pointer);
            // Equal negates the not-null test, so a null pointer yields true; any other condition
            // returns the not-null result as it is.
            return condition == PlusCondition.Equal ? CreateBitwiseNegation(TypeSystem.Bool, notNull) : notNull;
        }

        /// <summary>
        /// Both operands must have persistent-reference layout before this point, because the
        /// member offsets used below come from MC7plusPersRefType.
        /// </summary>
        private IValue condition(ref ConditionContext context)
        {
            conditionAddReference(ref context.lhs, ref context);
            conditionAddReference(ref context.rhs, ref context);

            NativeSlot resultReference = Function.CreateValue(TypeSystem.Bool);
            NativeSlot lhsReference = ToNativePointerWithOffset(context.lhs);
            NativeSlot rhsReference = ToNativePointerWithOffset(context.rhs);

            IMC7plusTypeMember signature = MC7plusPersRefType.Signature;
            IValue lhssignature = loadMember(signature, lhsReference, ref context);
            IValue rhssignature = loadMember(signature, rhsReference, ref context);
            // The same pattern is repeated in a fixed order: signature, area, block number, then
            // offset.
            Instructions.Add(SequenceUid, PlusOperator.Equal, signature.Type.PlusType, PlusCondition.UnequalOrEqual).WithOperand(lhssignature).WithOperand(rhssignature);

            IMC7plusTypeMember area = MC7plusPersRefType.Area;
            IValue lhsarea = loadMember(area, lhsReference, ref context);
            IValue rhsarea = loadMember(area, rhsReference, ref context);
            Instructions.Add(SequenceUid, PlusOperator.Equal, area.Type.PlusType, PlusCondition.UnequalOrEqual).WithOperand(lhsarea).WithOperand(rhsarea);

            IMC7plusTypeMember blockNumber = MC7plusPersRefType.BlockNumber;
            IValue lhsblockNumber = loadMember(blockNumber, lhsReference, ref context);
            IValue rhsblockNumber = loadMember(blockNumber, rhsReference, ref context);
            Instructions.Add(SequenceUid, PlusOperator.Equal, blockNumber.Type.PlusType, PlusCondition.UnequalOrEqual).WithOperand(lhsblockNumber).WithOperand(rhsblockNumber);

            IMC7plusTypeMember offset = MC7plusPersRefType.Offset;
            IValue lhsoffset = loadMember(offset, lhsReference, ref context);
            IValue rhsoffset = loadMember(offset, rhsReference, ref context);
            Instructions.Add(SequenceUid, PlusOperator.Equal, offset.Type.PlusType, PlusCondition.UnequalOrEqual).WithOperand(lhsoffset).WithOperand(rhsoffset);

            // The mapped NotEqual case (UnequalOrEqual) emits Not into the result slot; every
            // other condition emits Save.
            Instructions.Add(SequenceUid, context.condition == PlusCondition.UnequalOrEqual ? PlusOperator.Not : PlusOperator.Save).WithOperand(resultReference);

            return resultReference;
        }

        private IValue loadMember(IMC7plusTypeMember member, NativeSlot pointer, ref ConditionContext context)
        {
            // RelativeBitOffset is nullable, and reading .Value throws InvalidOperationException
            // if a member has no offset.
            var memberpointer = pointer.AddOff(member.RelativeBitOffset.Value, member.Type);
            return LoadValue(memberpointer);
        }

        private void conditionAddReference(ref IMC7PlusValue value, ref ConditionContext context)
        {
            // Values that already are persistent references, including the unbound-array variant,
            // are used as they stand.
            if (value.Type is MC7plusPersRefType || value.Type is MC7plusPersRefUnboundArrayType)
            {
                return;
            }

            // A local buffer of the persistent-reference type is allocated, filled from the
            // value's native pointer, and then replaces the operand.
            var exportedType = MC7plusPersRefType.New(value.Type);
            Pointer compareBuffer = Function.LocalMemory.Allocate(exportedType, null);
            var compareBufferReference = ToNativePointerWithOffset(compareBuffer);

            MakePersistentReference(compareBufferReference, ToNativePointerWithOffset(value));

            value = compareBufferReference;
        }

        private void conditionRemoveInterface(ref IMC7PlusValue value, ref ConditionContext context)
        {
            if (value.Type is MC7plusPersRefType refType)
            {
                // Interface-descriptor pointees are reincarnated with 16u as the third argument
                // and other pointees with null. Values that are not persistent references are left
                // unchanged.
                value = refType.Pointee is MC7plusInterfaceDescriptor
                            ? ReincarnateReference(refType, ToNativePointerWithOffset(value), 16u, null)
                            : ReincarnateReference(refType, ToNativePointerWithOffset(value), null, null);
            }
        }

        internal static BlockType convertBlockType(PlusType plusType)
        {
            switch (plusType)
            {
                case PlusType.OB:
                    return BlockType.OB;

                case PlusType.FC:
                    return BlockType.FC;

                case PlusType.DB:
                    return BlockType.DB;

                case PlusType.SFC:
                    return BlockType.SFC;

                case PlusType.SFB:
                    return BlockType.SFB;

                // Any type without a case, such as PlusType.Bit, maps to BlockType.Undef.
                default:
                    return BlockType.Undef;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ConditionContext
        {
            public BasicBlockBuilder builder;
            public PlusCondition condition;
            public IMC7PlusValue lhs;
            public IMC7PlusValue rhs;
        }
    }
}
