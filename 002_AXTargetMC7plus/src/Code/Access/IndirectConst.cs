/*
 * Describes a value reached through a pointer slot plus a constant offset, read as the given type
 * and width. Whether it is granted follows the pointer slot. Equality uses the pointer, width and
 * offset but not the type.
 */
using System.Diagnostics.CodeAnalysis;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Code.Access
{
    internal class IndirectConst : IMC7PlusValue
    {
        public IndirectConst([NotNull] NativeSlot pointer, uint offset, [NotNull] IMC7plusType type) :
            this(pointer, offset, type, type.BitSize)
        {
        }

        public IndirectConst([NotNull] NativeSlot pointer, uint offset, [NotNull] IMC7plusType type, uint bitSize)
        {
            Pointer = pointer;
            Offset = offset;
            Type = type;
            BitSize = bitSize;
        }

        [NotNull]
        public NativeSlot Pointer { get; }
        public uint BitSize { get; }
        public IMC7plusType Type { get; }
        public uint Offset { get; }
        /// <summary>
        /// Read from the pointer on every access, so setting the pointer slot's IsGranted later
        /// changes this value too.
        /// </summary>
        public bool IsGranted => Pointer.IsGranted;

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"INDIRECT<{Type.Name}> {Pointer} [{Offset}]";

        public bool Equals(IMC7PlusValue? other)
        {
            // The pointer is compared with NativeSlot equality, which ignores the pointer's own
            // type, width and relative offset.
            return other is IndirectConst indirectConst &&
                Equals(Pointer, indirectConst.Pointer) &&
                BitSize == indirectConst.BitSize &&
                Offset == indirectConst.Offset;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((IndirectConst) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the pointer's hash, which leaves out IsGranted. It still agrees with
                // Equals, because values that compare equal also hash equal.
                var hashCode = Pointer.GetHashCode();
                hashCode = (hashCode * 397) ^ (int) BitSize;
                hashCode = (hashCode * 397) ^ (int) Offset;
                return hashCode;
            }
        }
    }
}
