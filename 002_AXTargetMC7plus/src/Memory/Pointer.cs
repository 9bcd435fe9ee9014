/*
 * A typed pointer value: an address, the type and bit size it views, and the bit offset
 * accumulated since the pointer it was first derived from. AddOff derives sub-pointers for members
 * or elements, and equality compares address, bit size and relative offset but not type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory
{
    internal class Pointer : IMC7PlusValue
    {
        public Address Address { get; }
        public uint BitSize { get; }

        public IMC7plusType Type { get; }
        public uint RelativeOffset { get; }

        /// <summary>
        /// Defaults the bit size to the type's own and the relative offset to 0.
        /// </summary>
        public Pointer(in Address address, [NotNull] IMC7plusType type)
            : this(in address, type, type.BitSize)
        {
        }

        public Pointer(in Address address, [NotNull] IMC7plusType type, uint bitSize)
            : this(in address, type, bitSize, 0)
        {
        }

        private Pointer(in Address address,  [NotNull] IMC7plusType type, uint bitSize, uint relativeOffset)
        {
            Address = address;
            Type = type;
            BitSize = bitSize;
            RelativeOffset = relativeOffset;
        }

        [NotNull]
        public Pointer AddOff(in Offset offset, [NotNull] IMC7plusType type)
        {
            return AddOff(offset, type, type.BitSize);
        }

        [NotNull]
        public Pointer AddOff(in Offset offset, [NotNull] IMC7plusType type, uint bitSize)
        {
            Offset newOffset = new Offset(Address.Offset.OffsetBits + offset.OffsetBits);
            // The new address keeps the area and adds the offset: from offset 64, AddOff 16 then 8
            // gives addresses 80 then 88 with relative offsets 16 and 24, while an extern pointer
            // keeps its address and still reaches relative offset 24.
            Address address = IsPointerToExtern ? Address : new Address(Address.Area, newOffset.OffsetBits);
            return new Pointer(address, type, bitSize, (uint)(RelativeOffset + offset.OffsetBits));
        }

        public bool IsPointerToImmediateLong => Address.Area == Area.Constant || Address.Area == Area.IndirectAndImmediateLong || Address.Area == Area.ImmediateLong;

        public bool IsPointerToExtern => Address.IsExternAddress;

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"PTR<{Type.Name}> [{Address} : {BitSize}]";
        }

        public bool Equals(IMC7PlusValue other)
        {
            return other is Pointer pointer && Address.Equals(pointer.Address) && BitSize == other.BitSize && RelativeOffset == pointer.RelativeOffset;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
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

            return Equals((Pointer)obj);
        }

        public override int GetHashCode()
        {
            // Uses Address and BitSize, a subset of what Equals compares, so equal pointers hash
            // alike; the multiplication binds before the XOR.
            return Address.GetHashCode() * 397 ^ (int)BitSize;
        }
    }
}
