/*
 * Alignment rules for optimized memory: scalars align to their own size, strings to their
 * character size, and structs and arrays to the widest leaf type found by flattening nested
 * structs and arrays, capped at 64 bits. Pointer types are allocated as persistent references,
 * unbound arrays are refused, and HWord is stored as the boolean type with an 8-bit size.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory.Layout
{
    internal class OptimizedAlignmentProvider : AlignmentProviderBase
    {
        /// <summary>
        /// Widest leaf size GetBiggestMemberWidth looks for; reaching it ends the scan early.
        /// </summary>
        private const uint MaxMc7PlusWidth = 64;

        public override IMC7plusType GetAllocatedType(IMC7plusType type)
        {
            switch (type)
            {
                // This case must precede the general pointer case, since both match a pointer and
                // the first matching case wins.
                case MC7plusPointerType pointerType when pointerType.Pointee is MC7plusUnboundArray:
                    return MC7plusPersRefUnboundArrayType.FromPointerType(pointerType);

                case MC7plusPointerType pointerType:
                    return MC7plusPersRefType.FromPointerType(pointerType);

                case MC7plusUnboundArray arrayType:
                    throw new BuilderException($"Cannot allocate type '{arrayType.Name}'.");

                // HWord is allocated as the boolean type, in line with the 8-bit size GetBitSize
                // gives it.
                case MC7plusType mc7plusType when mc7plusType.PlusType == PlusType.HWord:
                    return BBoolType.Instance;

                default:
                    return type;
            }
        }

        public override uint GetAlignment(IMC7plusType type)
        {
            switch (type)
            {
                case IMC7plusStruct structType:
                    // The lambda defers the flattening until GetBiggestMemberWidth enumerates it.
                    return GetBiggestMemberWidth(() => GetDeepMembers(structType));

                case IMC7plusArray arrayType:
                    return GetBiggestMemberWidth(() => GetDeepMembers(arrayType));
                
                case IMC7plusString stringType:
                    return stringType.CharType.BitSize;

                default:
                    return GetBitSize(type);
            }
        }

        public override uint GetBitSize(IMC7plusType mc7PlusType)
        {
            if (mc7PlusType.PlusType == PlusType.HWord)
            {
                return 8;
            }

            return mc7PlusType.BitSize;
        }

        /// <summary>
        /// Starts at 1, so a struct or array with no leaf members aligns to 1. A leaf wider than
        /// the current value replaces it with its allocated size; leaves of 8, 16 and 64 bits raise
        /// it to 8, 16, then 64, where the scan stops.
        /// </summary>
        private uint GetBiggestMemberWidth(System.Func<IEnumerable<IMC7plusType>> getDeepestMembers)
        {
            uint alignment = 1;
            foreach (IMC7plusType type in getDeepestMembers())
            {
                if (type.BitSize > alignment)
                {
                    alignment = GetBitSize(type);
                }

                if (alignment == MaxMc7PlusWidth)
                {
                    break;
                }
            }

            return alignment;
        }

        /// <summary>
        /// Flattens a struct depth first into its leaf types, descending into member structs and
        /// arrays; each other member yields its own type once.
        /// </summary>
        private static IEnumerable<IMC7plusType> GetDeepMembers(IMC7plusStruct structuredType)
        {
            foreach (var member in structuredType.Members)
            {
                switch (member.Type)
                {
                    case IMC7plusStruct structMemberType:
                        foreach (var containedType in GetDeepMembers(structMemberType))
                        {
                            yield return containedType;
                        }

                        break;
                    case IMC7plusArray arrayMemberType:
                        foreach (var containedType in GetDeepMembers(arrayMemberType))
                        {
                            yield return containedType;
                        }

                        break;
                    default:
                        yield return member.Type;
                        break;
                }
            }
        }

        /// <summary>
        /// An array contributes the leaves of its element type once, not once per element, which is
        /// enough for finding the widest width.
        /// </summary>
        private static IEnumerable<IMC7plusType> GetDeepMembers(IMC7plusArray arrayType)
        {
            if (arrayType.ElementType is IMC7plusStruct structType)
            {
                foreach (IMC7plusType type in GetDeepMembers(structType))
                {
                    yield return type;
                }
            }
            else if (arrayType.ElementType is IMC7plusArray elementArrayType)
            {
                foreach (IMC7plusType type in GetDeepMembers(elementArrayType))
                {
                    yield return type;
                }
            }
            else
            {
                yield return arrayType.ElementType;
            }
        }
    }
}
