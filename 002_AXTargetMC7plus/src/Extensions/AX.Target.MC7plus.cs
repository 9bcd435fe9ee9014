/*
 * Emits MC7+ instructions through an IMC7plusExchange2 builder and picks the BBOOL variant of an
 * operator when its operand is a BBOOL value. AddBBoolAware either handles Move on its own or maps
 * the operator, then goes through Add, which begins the instruction, and WithOperand, which
 * appends each operand by access kind. Every fluent call returns the same exchange, so an
 * instruction must be begun with Add before its types, operands or labels are appended. The other
 * helpers cast builder interfaces to their MC7+ types, look up interface-typed members and feed
 * whole buffers to SHA-256.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Extensions {
    /// <summary>
    /// Extensions on <see cref="IMC7plusExchange2"/> to emit BBOOL aware operations.
    /// </summary>
    internal static class BBoolExtensions {
        /// <summary>
        /// Maps from non-boolean <see cref="PlusOperator">MC7+ operators</see> to
        /// boolean capable ones. Use the non-boolean operators as key to lookup their
        /// counterpart.
        /// </summary>
        private static IDictionary<PlusOperator, PlusOperator> OperatorMapping { get; } =
            new Dictionary<PlusOperator, PlusOperator> {
                [PlusOperator.Add] = PlusOperator.BBoolAdd,
                [PlusOperator.Sub] = PlusOperator.BBoolSub,
                [PlusOperator.Mul] = PlusOperator.BBoolMul,
                [PlusOperator.Div] = PlusOperator.BBoolDiv,
                [PlusOperator.Abs] = PlusOperator.BBoolAbs,
                [PlusOperator.Shl] = PlusOperator.BBoolShl,
                [PlusOperator.Shr] = PlusOperator.BBoolShr,
                [PlusOperator.Sal] = PlusOperator.BBoolSal,
                [PlusOperator.Sar] = PlusOperator.BBoolSar,
                [PlusOperator.And] = PlusOperator.BBoolAnd,
                [PlusOperator.Not] = PlusOperator.BBoolNot,
                [PlusOperator.Or] = PlusOperator.BBoolOr,
                [PlusOperator.Rol] = PlusOperator.BBoolRol,
                [PlusOperator.Ror] = PlusOperator.BBoolRor,
                [PlusOperator.Xor] = PlusOperator.BBoolXor,
                [PlusOperator.Convert] = PlusOperator.BBoolConvert
            };

        /// <summary>
        /// Same as the overload below, with PlusCondition.Never as the condition, which is also the
        /// default that Add uses.
        /// </summary>
        public static IMC7plusExchange2 AddBBoolAware(
            this IMC7plusExchange2 ex,
            int uid,
            PlusOperator @operator,
            IValue operand,
            params IValue[] operands) {
            return AddBBoolAware(ex, uid, @operator, PlusCondition.Never, operand, operands);
        }

        public static IMC7plusExchange2 AddBBoolAware(
            this IMC7plusExchange2 ex,
            int uid,
            PlusOperator @operator,
            PlusCondition condition,
            IValue operand,
            params IValue[] operands) {

            // Move treats operand as the destination and operands[0] as the source, so it needs at
            // least one extra operand, and any further ones are ignored.
            if (@operator == PlusOperator.Move)
                return AddMoveBoolOperation(ex, uid, condition, operand, operands[0]);

            // Every other operator picks its BBOOL variant from the first operand; extra operands
            // follow it.
            IMC7plusExchange2 instruction = AddUnaryOperation(ex, uid, @operator, condition, operand);
            // Extra operands are appended in the order given, each with uid 0 through
            // WithOperand(ex, value).
            foreach (IValue extraOperand in operands)
                instruction.WithOperand(extraOperand);
            return instruction;
        }

        /// <summary>
        /// Begins one instruction with a single operand, choosing between the operator and its
        /// BBOOL counterpart from that operand alone.
        /// </summary>
        private static IMC7plusExchange2 AddUnaryOperation(
            this IMC7plusExchange2 ex,
            int uid,
            PlusOperator @operator,
            PlusCondition condition,
            IValue operand) {

            // Operators without a BBOOL counterpart (loads, stores, compares, jumps) are emitted as
            // they are, whatever the operand's type.
            if (!OperatorMapping.TryGetValue(@operator, out PlusOperator boolOperator)) {
                // With no counterpart, boolOperator equals the operator, so the test below selects
                // the operator unchanged and IsBBool is never called.
                boolOperator = @operator;
            }

            // The && short-circuits, so only mapped operators check the operand type, and for them
            // a type other than Bint8 or Bint32 throws. For example, Shl on a Bint8 operand emits
            // BBoolShl, and on a Bint32 operand it emits Shl.
            var op = boolOperator != @operator && IsBBool(operand) ? boolOperator : @operator;

            // No type argument is passed, so Add appends no type to this instruction.
            return ex
                .Add(uid, op, condition: condition)
                .WithOperand(operand);
        }

        /// <summary>
        /// Chooses one of four instructions from whether the destination and the source are BBOOL,
        /// always with the destination operand first and the source second.
        /// </summary>
        private static IMC7plusExchange2 AddMoveBoolOperation(
            this IMC7plusExchange2 ex,
            int uid,
            PlusCondition condition,
            IValue destOperand,
            IValue srcOperand) {

            // Both IsBBool calls throw for types other than Bint8 and Bint32, so a Move through
            // this path only accepts boolean operands.
            IMC7PlusValue destVal = destOperand.AsMC7plusValue();
            bool destIsBBool = destVal.IsBBool();
            
            IMC7PlusValue srcVal = srcOperand.AsMC7plusValue();
            bool srcIsBBool = srcVal.IsBBool();

            if (!srcIsBBool && !destIsBBool)
                return ex
                    .Add(uid, PlusOperator.Move, condition: condition)
                    .WithOperand(destVal)
                    .WithOperand(srcVal);

            // A BBOOL source into a plain boolean destination is converted with BBoolToBool.
            if (srcIsBBool && !destIsBBool)
                return ex
                    .Add(uid, PlusOperator.BBoolToBool, condition: condition)
                    .WithOperand(destVal)
                    .WithOperand(srcVal);

            // Reaching here means the destination is BBOOL, so a plain source is written with
            // SetPara.
            if (!srcIsBBool)
                return ex
                    .Add(uid, PlusOperator.SetPara, condition: condition)
                    .WithOperand(destVal)
                    .WithOperand(srcVal);

            // Both sides are BBOOL, and only this case gives Log an explicit Bool type.
            return ex
                .Add(uid, PlusOperator.Log, PlusType.Bool, condition: condition)
                .WithOperand(destVal)
                .WithOperand(srcVal);
        }

        /// <summary>
        /// Bint8 counts as BBOOL and Bint32 as a plain boolean. Any other type throws, so this also
        /// rejects non-boolean values, and a value that is not an IMC7PlusValue fails in the cast.
        /// </summary>
        public static bool IsBBool(this IValue value) {
            switch (value.AsMC7plusValue().Type.PlusType) {
                case PlusType.Bint32:
                    return false;
                case PlusType.Bint8:
                    return true;
                default:
                    throw new BuilderException("No boolean value in boolean operation");
            }
        }
    }

    /// <summary>
    /// Plain casts from the builder interfaces: a null reference stays null, matching the contract
    /// annotations, and any other implementation throws InvalidCastException.
    /// </summary>
    internal static class BuilderExtensions {
        [ContractAnnotation("notnull => notnull")]
        public static IMC7plusType AsMC7plusType([NotNull] this IType type) {
            return (IMC7plusType)type;
        }

        [ContractAnnotation("notnull => notnull")]
        public static IMC7plusFunction AsMC7plusFunction([NotNull] this IFunction function) {
            return (IMC7plusFunction)function;
        }

        [ContractAnnotation("notnull => notnull")]
        public static IMC7PlusValue AsMC7plusValue([NotNull] this IValue value) {
            return (IMC7PlusValue)value;
        }
    }

    internal static class Exchange2Extensions {
        /// <summary>
        /// Starts a new instruction on the exchange. The remaining flags are always false, and only
        /// atomic can be set by the caller. A type is appended only when one is given.
        /// </summary>
        public static IMC7plusExchange2 Add(this IMC7plusExchange2 ex, int uid, PlusOperator @operator,
            PlusType type = PlusType.NotSet, PlusCondition condition = PlusCondition.Never, bool atomic = false) {
            ex.BeginInstruction(uid, @operator, condition, false, false, false, false, atomic, false);
            if (type != PlusType.NotSet)
                ex.AddType(type);
            return ex;
        }

        public static IMC7plusExchange2 WithType(this IMC7plusExchange2 ex, IMC7plusType type) {
            return WithType(ex, type.PlusType);
        }

        public static IMC7plusExchange2 WithType(this IMC7plusExchange2 ex, PlusType type) {
            ex.AddType(type);
            return ex;
        }

        public static IMC7plusExchange2 WithOperand(this IMC7plusExchange2 ex, IValue value) {
            return WithOperand(ex, 0, value);
        }

        /// <summary>
        /// Appends the value as an operand with the given uid, choosing the exchange call by the
        /// value's concrete access kind. Values from outside the MC7+ model and unknown access
        /// kinds throw BuilderException.
        /// </summary>
        public static IMC7plusExchange2 WithOperand(this IMC7plusExchange2 ex, int uid, IValue value) {
            if (!(value is IMC7PlusValue access))
                throw new BuilderException($"Alien value detected: '{value.GetType().FullName}'");

            switch (access) {
                case NativeSlot ns:
                    // A native slot with a pending relative offset cannot be expressed as a direct
                    // operand, so it is refused rather than emitted at the wrong location.
                    if (ns.RelativeOffset != 0)
                        throw new BuilderException($"'{access.GetType()}' can't be used as operand because of non-zero pre-noted offset.");
                    ex.AddDirectNative(uid, ns.Scope, ns.Location, ns.Number);
                    break;
                case DirectArea da:
                    ex.AddDirectArea(uid, da.Area, (uint)da.Offset);
                    break;
                case Immediate imm:
                    ex.AddImmediate(uid, imm.Type.PlusType, imm.Value);
                    break;
                case IndirectConst ic:
                    ex.AddIndirect(uid, true, ic.IsGranted, ic.Pointer.Scope, ic.Pointer.Number, ic.Offset);
                    break;
                default:
                    throw new BuilderException($"Unsupported access kind '{access.GetType()}'");
            }

            return ex;
        }

        /// <summary>
        /// Despite its name, this appends a type, and it does nothing when the type is NotSet.
        /// </summary>
        public static IMC7plusExchange2 WithOperand(this IMC7plusExchange2 ex, PlusType type) {
            if (type != PlusType.NotSet)
                ex.AddType(type);
            return ex;
        }

        /// <summary>
        /// A label is encoded as an immediate of type Label that carries the label's ID, always
        /// with uid 0.
        /// </summary>
        public static IMC7plusExchange2 WithLabel(this IMC7plusExchange2 ex,
            ILabel label) {
            if (!(label is IMC7PlusLabel mc7PlusLabel))
                throw new BuilderException($"Alien label detected: '{label.GetType().FullName}'");

            ex.AddImmediate(0, PlusType.Label, mc7PlusLabel.ID);
            return ex;
        }
    }

    internal static class MemberExtensions {
        [CanBeNull]
        public static MC7plusInterfaceDescriptor FieldAsInterface([NotNull] this IMC7plusTypeMember member) {
            switch (member.Type) {
                case MC7plusPersRefType pers:
                    return pers.Pointee as MC7plusInterfaceDescriptor;
                case MC7plusInterfaceDescriptor iDesc:
                    return iDesc;
                default:
                    return null;
            }
        }

        public static bool IsFieldOfInterfaceType([NotNull] this IMC7plusTypeMember member,
            [NotNull] MC7plusInterfaceDescriptor @interface) {
            // True only when the field's interface equals or derives from the given one and
            // GetRelativeIndexOfInheritanceLatticeMember returns null for it. A field with no
            // interface type yields false.
            return
                member.FieldAsInterface() is MC7plusInterfaceDescriptor fDesc
                && (fDesc == @interface || fDesc.IsDerivedFrom(@interface))
                && fDesc.GetRelativeIndexOfInheritanceLatticeMember(@interface) == null;
        }
    }

    internal static class ShaExtension {
        /// <summary>
        /// Hashes the whole buffer and names the same array as the output, so the buffer's contents
        /// stay as they are. The hash is only available after a final block is processed.
        /// </summary>
        public static void TransformBlock(this SHA256 sha, byte[] buffer) {
            sha.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
        }
    }
}
