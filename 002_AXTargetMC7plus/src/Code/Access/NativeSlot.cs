/*
 * Names a storage resource by scope, location and number, with a type, a bit width and a mutable
 * grant flag. Accu slots act as pointers: AddOff and ClearOff return new Accu slots with a changed
 * relative offset, while other locations throw. Equality rests on scope, location, number and
 * IsGranted. A pointer with an offset therefore still equals the same slot without one.
 * GetSpillBitSize gives the bits needed to save the slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code.Access
{
    internal class NativeSlot : IMC7PlusValue
    {
        /// <summary>
        /// Default types for slots created without an explicit type. Any other location falls back
        /// to a Void type in TypeFromLocation.
        /// </summary>
        static IDictionary<Location, MC7plusType> TypesFromLocation { get; } = new Dictionary<Location, MC7plusType>
        {
            [Location.FC14Areg] = new MC7plusType(PlusType.DInt, 1),
            [Location.Reg1] = new MC7plusType(PlusType.Bool, 8),
            [Location.Reg2] = new MC7plusType(PlusType.Byte, 16),
            [Location.Reg3] = new MC7plusType(PlusType.Word, 32),
            [Location.Reg4] = new MC7plusType(PlusType.DWord, 64),
            [Location.AccuLong] = new MC7plusType(PlusType.SInt64, 64),
        };

        public NativeSlot(Scope scope, Location location, uint number) :
            this(scope, location, number, TypeFromLocation(location))
        {
        }

        public NativeSlot(Scope scope, Location location, uint number, [NotNull] IMC7plusType type) :
            this(scope, location, number, type, type.BitSize)
        {
        }

        /// <summary>
        /// A slot starts granted exactly when its width is non-zero. Public construction always
        /// starts at relative offset zero.
        /// </summary>
        public NativeSlot(Scope scope, Location location, uint number, [NotNull] IMC7plusType type, uint bitSize) :
            this(scope, location, number, type, bitSize, 0u, (bitSize != 0))
        {
        }

        NativeSlot(Scope scope, Location location, uint number, [NotNull] IMC7plusType type, uint bitSize,
            uint relativeOffsetBits, bool granted)
        {
            Scope = scope;
            Location = location;
            Number = number;
            Type = type;
            BitSize = bitSize;
            RelativeOffset = relativeOffsetBits;
            IsGranted = granted;
        }

        public Scope Scope { get; }

        public uint RelativeOffset { get; }

        /// <summary>
        /// Distinguishes call resources.
        /// (E.g. Slot 1 of Register 1 of Call 1 vs. Slot One of Register 1 of Call 2)
        /// </summary>
        public Location Location { get; }

        /// <summary>Distinguishes resources of the same location.
        /// (E.g. Slot 1 of Register 1 vs. Slot 2 of Register 1)
        /// </summary>
        public uint Number { get; }

        public bool IsGranted { get; set; }

        public uint BitSize { get; }

        public IMC7plusType Type { get; }

        [NotNull]
        public NativeSlot AddOff(uint offset, [NotNull] IMC7plusType type)
        {
            return AddOff(offset, type, type.BitSize);
        }

        [NotNull]
        public NativeSlot AddOff(uint offset, [NotNull] IMC7plusType type, uint bitSize)
        {
            if (Location == Location.Accu)
            {
                // Offsets add up. A slot at relative offset 16 given AddOff(8) yields offset 24,
                // with the new type and width but the same number and grant state.
                return new NativeSlot(Scope, Location.Accu, Number, type, bitSize, RelativeOffset + offset, IsGranted);
            }

            throw new InvalidOperationException($"{this} is no pointer. Ony pointers can have offset.");
        }

        [NotNull]
        public NativeSlot ClearOff()
        {
            if (Location == Location.Accu)
            {
                // Resets only the offset and keeps the current type and width.
                return new NativeSlot(Scope, Location.Accu, Number, Type, BitSize, 0, IsGranted);
            }

            throw new InvalidOperationException($"{this} is no pointer. Only pointers have offset to clear.");
        }

        /// <summary>
        /// Accu and FC14Areg return fixed sizes regardless of the slot's own width.
        /// DataBlockRegister and UnknownLocation throw, and every other location returns BitSize.
        /// </summary>
        public uint GetSpillBitSize()
        {
            switch (Location)
            {
                case Location.Accu: return 512; // AccuStateType A_ALL, A_LC and PSD are 64bit in size
                case Location.FC14Areg: return 8;
                case Location.DataBlockRegister: throw new InvalidOperationException($"Cannot spill {Location.DataBlockRegister}");
                case Location.UnknownLocation: throw new InvalidOperationException($"Cannot spill {Location.UnknownLocation}");
                default: return BitSize;
            }
        }

        public bool Equals(IMC7PlusValue? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!(other is NativeSlot native))
            {
                return false;
            }

            // Type, BitSize and RelativeOffset are left out, so slots that differ only in those
            // compare equal; IsGranted is included.
            return
                Scope == native.Scope &&
                Location == native.Location &&
                Number == native.Number &&
                IsGranted == native.IsGranted
                ;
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

            return Equals((NativeSlot) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Leaves out IsGranted, which Equals does compare. Equal slots still hash alike,
                // and setting the grant does not change the hash.
                var hashCode = (int) Scope;
                hashCode = (hashCode * 397) ^ (int) Location;
                hashCode = (hashCode * 397) ^ (int) Number;
                return hashCode;
            }
        }

        /// <summary>
        /// The static object.Equals handles null on either side before calling the overridden
        /// Equals(object). That override also requires both operands to have the same runtime type.
        /// </summary>
        public static bool operator ==(NativeSlot left, NativeSlot right) { return Equals(left, right); }
        public static bool operator !=(NativeSlot left, NativeSlot right) { return !Equals(left, right); }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"{Scope} {Location} {Number}";

        [NotNull]
        public static IMC7plusType TypeFromLocation(Location location)
        {
            if (TypesFromLocation.TryGetValue(location, out var type))
            {
                return type;
            }
            // Unlisted locations get a new Void type on each call rather than a shared instance.
            return new MC7plusType(PlusType.Void, 0);
        }
    }
}
