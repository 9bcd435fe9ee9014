/*
 * Checks one operand of a statement against the types a subclass reports through GetAllowed for
 * that statement. Matches dispatches on the operand's kind. Immediates must carry an allowed type
 * or one that converts to it. DB, memory and periphery accesses, and constant native indexes, must
 * be byte aligned when exactly one type is allowed and it is not a bit-addressable one. Native
 * accesses must have a bit width that fits an allowed type. Each failed check reports through
 * Errors.SemErr at the operand's position and returns false, while operand kinds not listed pass.
 */
using System.Collections.Generic;
using System.Linq;
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using static Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType;

namespace AX.MC7plus.Assembler.Checks
{
    internal abstract class TypeCheckRule : IMatcher
    {
        /// <summary>
        /// Mode affects only CheckImmediate, and only when it equals "array".
        /// </summary>
        protected TypeCheckRule(string mode)
        {
            Mode = mode;
        }

        private string Mode { get; }

        /// <summary>
        /// Pattern cases are tried top to bottom. The two NativeAccess cases split on
        /// IsIndirectAccess through when guards, and any operand kind not matched falls to default
        /// and passes.
        /// </summary>
        public bool Matches(Operand access, Statement stmt, Errors errorObject)
        {
            switch (access)
            {
                case ImmediateOperand immediate:
                    return CheckImmediate(immediate, errorObject, stmt);
                case DBAccess dbAccess:
                    return CheckIsByteAlignedAccess(dbAccess, dbAccess.Offset, errorObject, stmt);
                case MemoryAccess memoryAccess:
                    return CheckIsByteAlignedAccess(memoryAccess, memoryAccess.Offset, errorObject, stmt);
                case PeripheryAccess peripheryAccess:
                    return CheckIsByteAlignedAccess(peripheryAccess, peripheryAccess.Offset, errorObject, stmt);
                case NativeAccess native when !native.IsIndirectAccess:
                    return CheckNative(native, errorObject, stmt);
                case NativeAccess native when native.IsIndirectAccess:
                    // The non-short-circuit & runs both checks, so a wrong width and a wrong index
                    // are both reported for one operand.
                    return CheckNative(native, errorObject, stmt) & CheckIndirect(native, errorObject, stmt);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Accepts a native access when it is at SlotB, when GetAllowed yields nothing, or when
        /// some allowed type has a table width equal to the access's BitWidth.
        /// </summary>
        private bool CheckNative(NativeAccess nativeAccess, Errors errorObject, Statement stmt)
        {
            if (nativeAccess.Location == Location.SlotB)
            {
                return true;
            }

            // With an empty allowed set, for example when the referenced operand is not a
            // TypeOperand, native operands pass unchecked.
            var allowed = GetAllowed(stmt);
            if (!allowed.Any())
            {
                return true;
            }

            // A SlotRef access that matches no width gets a second try at 32 bits. If the only
            // allowed type has a table width of 32, a SlotRef access passes whatever its own
            // BitWidth, while an access at another location must match exactly.
            var acceptedType = AcceptedByType(allowed, nativeAccess.BitWidth);
            if (acceptedType == Unknown && nativeAccess.Location == Location.SlotRef)
            {
                acceptedType = AcceptedByType(allowed, 32);
            }

            // AcceptedByType returns Unknown when nothing matches.
            if (acceptedType != Unknown)
            {
                return true;
            }

            errorObject.SemErr(nativeAccess.Line, nativeAccess.Col,
                $"Unsupported access width '{nativeAccess.BitWidth} bits' for operand #{nativeAccess.Number}" +
                $" '{nativeAccess}'. {PrintAllowedTypes(allowed)}");
            return false;
        }

        /// <summary>
        /// A variable index must itself be a native at Slot32. A constant index must be a short
        /// immediate, whose value is then checked for alignment as if it were an offset.
        /// </summary>
        private bool CheckIndirect(NativeAccess operand, Errors errorObject, Statement stmt)
        {
            var offset = operand.IndirectOffset;
            if (offset.IsVariable)
            {
                if (offset.Variable.Location != Location.Slot32)
                {
                    errorObject.SemErr(offset.Variable.Line, offset.Variable.Col,
                        $"Unsupported native slot location '{offset.Variable.Location}'" +
                        $" for operand #{operand.Number} '{operand}'. Expected Slot32.");
                    return false;
                }

                return true;
            }

            // Only a short immediate holds a number; a long or pointer immediate as index is reported.
            if (offset.Const is not ImmediateShortOperand constant)
            {
                errorObject.SemErr(offset.Const.Line, offset.Const.Col,
                    $"Unsupported index '{offset.Const}' for operand #{operand.Number} '{operand}'. Expected a number.");
                return false;
            }

            // The constant is cast to uint and wrapped in an Offset, so the same IsOffsetAllowed
            // rule as for DB or memory accesses decides. The error names the native operand, not
            // the index.
            return CheckIsByteAlignedAccess(operand,
                new Offset((uint) constant.Value), errorObject, stmt);
        }

        /// <summary>
        /// Enforced only when GetAllowed yields exactly one type; with none or several, the access
        /// passes. For example, with Int as the only allowed type a bit offset of 3 is reported,
        /// and with Bool it passes.
        /// </summary>
        private bool CheckIsByteAlignedAccess(Operand operand, Offset offset, Errors errorObject, Statement stmt)
        {
            var allowed = GetAllowed(stmt);
            if (allowed.Count() != 1)
            {
                return true;
            }

            if (IsOffsetAllowed(allowed.First(), offset))
            {
                return true;
            }

            errorObject.SemErr(operand.Line, operand.Col,
                $"Non byte aligned access for operand #{operand.Number} '{operand}'.");
            return false;
        }


        /// <summary>
        /// Called anew by each check, and the result is enumerated several times (Count, First,
        /// Contains), so an implementation has to return a sequence that gives the same items on
        /// every pass.
        /// </summary>
        public abstract IEnumerable<PlusType> GetAllowed(Statement stmt);

        /// <summary>
        /// Returns the first allowed type, in enumeration order, whose entry in
        /// BitWidth.WidthOfType equals width.
        /// </summary>
        private static PlusType AcceptedByType(IEnumerable<PlusType> allowed, uint width)
        {
            foreach (var type in allowed)
            {
                // A type without an entry in WidthOfType matches no width.
                if (BitWidth.WidthOfType.TryGetValue(type, out var typeWidth) && typeWidth == width)
                {
                    return type;
                }
            }

            return PlusType.Unknown;
        }

        /// <summary>
        /// Tries in order: the immediate's own type being allowed, then a Date immediate where Word
        /// is allowed. When exactly one type is allowed, it then tries a Variant into Any, a
        /// Variant in "array" mode, and a conversion by IsConvertible. With several allowed types
        /// only the first two can succeed. With none the immediate always fails, unlike native and
        /// aligned accesses, which pass on an empty set.
        /// </summary>
        private bool CheckImmediate(ImmediateOperand immediate, Errors errorObject, Statement stmt)
        {
            var allowed = GetAllowed(stmt);

            if (allowed.Contains(immediate.Type))
            {
                return true;
            }

            if (immediate.Type == Date && allowed.Contains(Word))
            {
                return true;
            }

            if (allowed.Count() == 1)
            {
                if (immediate.Type == Variant && allowed.First() == Any)
                {
                    return true;
                }

                if (Mode == "array" && immediate.Type == Variant)
                {
                    return true;
                }

                if (IsConvertible(immediate, allowed.First(), stmt.Operator))
                {
                    return true;
                }
            }

            errorObject.SemErr(immediate.Line, immediate.Col,
                $"Immediate type mismatch for operand #{immediate.Number} '{immediate}'. " +
                $"Has {immediate.Type}, {PrintAllowedTypes(allowed)}.");
            return false;
        }

        private static bool IsOffsetAllowed(PlusType type, Offset offset)
        {
            // Bool, Array, Unknown and Any accept bit offsets; every other type needs BitOffset 0.
            return type == Bool || type == Array || type == Unknown || type == Any || offset.BitOffset == 0;
        }

        /// <summary>
        /// Variant never converts to ByteArray, and Pointer never to WordArray. Apart from that,
        /// Variant and Pointer convert to any type, but only in MOVE, CAST, CAST_I and REF
        /// statements. Short immediates are then tested on their actual value, and whatever remains
        /// is decided by the widths of the two types.
        /// </summary>
        private bool IsConvertible(ImmediateOperand immediate, PlusType destType, PlusOperator plusOperator)
        {
            var srcType = immediate.Type;

            //exceptions
            if (destType == ByteArray && srcType == Variant ||
                destType == WordArray && srcType == Pointer)
            {
                return false;
            }

            //exceptions
            if (srcType == Variant || srcType == Pointer)
            {
                switch (plusOperator)
                {
                    case PlusOperator.MOVE:
                    case PlusOperator.CAST:
                    case PlusOperator.CAST_I:
                    case PlusOperator.REF:
                    {
                        return true;
                    }
                }

                return false;
            }

            if (immediate is ImmediateShortOperand shortImmediate)
            {
                try
                {
                    // BCD to BCD is decided on the digit limits in IsBcdConvertible, and its
                    // result is final either way.
                    if (destType >= Bcd8 && destType <= Bcd64
                                         && srcType >= Bcd8 && srcType <= Bcd64)
                    {
                        return IsBcdConvertible((long) shortImmediate.Value, srcType, destType);
                    }
                    else if (IsIntConvertible(srcType, destType, shortImmediate.Value))
                    {
                        return true;
                    }
                }
                catch (System.OverflowException)
                {
                    // An overflow while the value is tested counts as not convertible.
                    return false;
                }
            }

            // Reached by long immediates, by short ones whose value failed IsIntConvertible, and
            // by type pairs IsIntConvertible does not cover; the decision here uses the types
            // alone.
            return IsConvertible(srcType, destType);
        }

        /// <summary>
        /// Returns true, if a longer type can be squeezed into the shorter one.
        /// </summary>
        /// <param name="srcType">The actual type.</param>
        /// <param name="destType">The desired type.</param>
        /// <returns></returns>
        private static bool IsConvertible(PlusType srcType, PlusType destType)
        {
            if (destType == Any)
            {
                return true;
            }

            // Types without an entry in WidthOfType read as 0, as in ImmediateShortOperand.BitSize.
            BitWidth.WidthOfType.TryGetValue(srcType, out uint srcLength);
            BitWidth.WidthOfType.TryGetValue(destType, out uint destLength);

            // Refuses Block and every PlusType value from UntypedPointer through TypedPointer; the
            // range test relies on the enum's numeric order.
            if (destType == Block || destType >= UntypedPointer && destType <= TypedPointer)
            {
                //those immediates aren't supported by the instructions
                return false;
            }

            if (srcType == Bool || srcType == Pair)
            {
                //both must specifically be the same size for legacy support
                return srcLength == destLength;
            }

            // A source fits when its table width is no larger than the destination's, so 16 bits
            // into 32 passes and 32 into 16 fails. A source missing from the table reads as 0 and
            // fits any destination that reaches this test.
            return srcLength <= destLength;
        }

        /// <summary>
        /// Checks whether srcValue, read as the source type, lies in the destination's range.
        /// Signed sources reinterpret the 64 bits as a long, so 0xFFFF_FFFF_FFFF_FFFF counts as -1
        /// and fits SInt, Int, DInt and LInt but not Byte, DWord or LWord. Unsigned sources compare
        /// the raw value, so 200 fits Byte and Int but not SInt. Any source or destination outside
        /// these groups returns false.
        /// </summary>
        public static bool IsIntConvertible(PlusType srcType, PlusType destType, ulong srcValue)
        {
            var signed = (long) srcValue;

            switch (srcType)
            {
                case SInt:
                case Int:
                case DInt:
                case LInt:
                {
                    switch (destType)
                    {
                        case Byte:
                        case USInt:
                        {
                            return signed <= byte.MaxValue && signed >= byte.MinValue;
                        }
                        case SInt:
                        {
                            return signed <= sbyte.MaxValue && signed >= sbyte.MinValue;
                        }
                        case Int:
                        {
                            return signed <= short.MaxValue && signed >= short.MinValue;
                        }
                        case Word:
                        case UInt:
                        {
                            return signed <= ushort.MaxValue && signed >= ushort.MinValue;
                        }
                        case DInt:
                        {
                            return signed <= int.MaxValue && signed >= int.MinValue;
                        }
                        case DWord:
                        case UDInt:
                        {
                            return signed <= uint.MaxValue && signed >= uint.MinValue;
                        }
                        case LInt:
                        {
                            return true; /* up to i64 max*/
                        }
                        case LWord:
                        case ULInt:
                        {
                            return signed >= 0; /* up to u64.max */
                        }
                    }
                    break;
                }

                case Byte:
                case Word:
                case DWord:
                case LWord:
                case USInt:
                case UInt:
                case UDInt:
                case ULInt:
                {
                    // Unsigned sources can't be negative, so each case checks only the
                    // destination's upper bound.
                    var unsign = srcValue;
                    switch (destType)
                    {
                        case Byte:
                        case USInt:
                        {
                            return unsign <= byte.MaxValue;
                        }
                        case SInt:
                        {
                            return unsign <= (ulong) sbyte.MaxValue;
                        }
                        case Int:
                        {
                            return unsign <= (ulong) short.MaxValue;
                        }
                        case Word:
                        case UInt:
                        {
                            return unsign <= ushort.MaxValue;
                        }
                        case DInt:
                        {
                            return unsign <= int.MaxValue;
                        }
                        case DWord:
                        case UDInt:
                        {
                            return unsign <= uint.MaxValue;
                        }
                        case LInt:
                        {
                            return unsign <= long.MaxValue;
                        }
                        case LWord:
                        case ULInt:
                        {
                            return true;
                        }
                    }

                    break;
                }
            }

            // Reached through the break statements for destinations the inner switches don't list,
            // such as Bool, and for any source type outside both groups.
            return false;
        }

        /// <summary>
        /// Checks a value against the largest value the destination BCD width allows. The mask
        /// clears bit 63 first, so val is never negative and the negative lower bounds never
        /// decide; a value with the top bit set is judged by its lower 63 bits. For example, 9
        /// passes into Bcd8 and 10 does not, while -1 becomes long.MaxValue and fails every width.
        /// </summary>
        private static bool IsBcdConvertible(long val, PlusType srcType, PlusType destType)
        {
            var twoComplementMask = long.MaxValue;
            val &= twoComplementMask;
            if (srcType >= Bcd8 && srcType <= Bcd64)
            {
                /* derived from instruction behavior (compiling BCD_I) */
                switch (destType)
                {
                    case Bcd8:
                    {
                        //0b0000_1001

                        if (val <= 0x09 && val >= -0x09)
                        {
                            return true;
                        }

                        break;
                    }
                    case Bcd16:
                    {
                        //0b0000_1001_1001_1001
                        if (val <= 2457 && val >= -2457)
                        {
                            return true;
                        }

                        break;
                    }

                    case Bcd32:
                    {
                        if (val <= 161061273 && val >= -161061273)
                        {
                            return true;
                        }

                        break;
                    }
                    case Bcd64:
                    {
                        if (val <= 691752902764108185 && val >= -691752902764108185)
                        {
                            return true;
                        }

                        break;
                    }
                }
            }

            return false;
        }

        private static string PrintAllowedTypes(IEnumerable<PlusType> types)
        {
            return "Allowed types: " + string.Join(", ", types);
        }
    }
}
