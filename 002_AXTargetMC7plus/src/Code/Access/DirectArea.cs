/*
 * Describes a value at a fixed bit offset in a memory area, with the type it is read as and its
 * width in bits. Two values are equal when area, offset and width match; the type takes no part in
 * equality or the hash.
 */
using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code.Access
{
    /// <summary>"absolute", see PON main manual, chapter 3.1 Memory areas</summary>
    internal class DirectArea : IMC7PlusValue
    {
        /// <summary>
        /// Takes the width from the type. The second constructor lets the width differ from the
        /// type's own size.
        /// </summary>
        public DirectArea(Area area, ulong bitOffset, [NotNull] IMC7plusType type) :
            this(area, bitOffset, type, type.BitSize)
        {
        }

        public DirectArea(Area area, ulong bitOffset, [NotNull] IMC7plusType type, uint bitSize)
        {
            Offset = bitOffset;
            Type = type;
            BitSize = bitSize;
            Area = area;
        }

        public Area Area { get; }
        public ulong Offset { get; }
        public uint BitSize { get; }
        public IMC7plusType Type { get; }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Direct<{Type.Name}> {Area} [{Offset}]";

        public bool Equals(IMC7PlusValue? other)
        {
            return other is DirectArea area &&
                Area == area.Area &&
                Offset == area.Offset &&
                BitSize == area.BitSize;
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
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a DirectArea through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((DirectArea) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes area, offset and width, the same fields Equals compares, so equal values
                // hash alike. The unchecked block lets the multiplications wrap.
                var hashCode = (int) Area;
                hashCode = (hashCode * 397) ^ Offset.GetHashCode();
                hashCode = (hashCode * 397) ^ (int) BitSize;
                return hashCode;
            }
        }
    }
}
