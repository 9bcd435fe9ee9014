/*
 * Holds a typed constant as raw bytes, together with the unsigned integer decoded from them.
 * Creation checks that the type can be encoded as an immediate. Decoding accepts only 1, 2, 4 or 8
 * bytes. Equality and hashing use the PlusType and the decoded value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    internal class Immediate : IMC7PlusValue
    {
        public byte[] Bytes { get; }

        public ulong Value { get; }

        /// <summary>
        /// For example, a 4-byte non-Bit immediate reports 32 bits, and any Bit immediate reports 1
        /// whatever its byte count.
        /// </summary>
        public uint BitSize => 
            Type.PlusType == PlusType.Bit ? 1 : (uint)(Bytes.Length * 8);

        public IMC7plusType Type { get; }

        private Immediate(IMC7plusType type, byte[] bytes)
        {
            Type  = type;
            Bytes = bytes;
            Value = ToULong();
        }

        [NotNull]
        public static Immediate Create(PlusType plusType, ulong value)
        {
            // BitConverter.GetBytes on a ulong always gives 8 bytes, so this overload always
            // builds a 64-bit typed immediate.
            var bytes = BitConverter.GetBytes(value);
            return Create(new MC7plusType(plusType, (uint)(bytes.Length * 8)), bytes);
        }

        [NotNull]
        public static Immediate Create([NotNull] IMC7plusType type, [NotNull] IReadOnlyList<byte> value)
        {
            if (!type.IsImmediateCodable)
            {
                throw new BuilderException($"Type {type.Name} as immediate is not supported.");
            }

            // ToArray copies the input, so later changes to the caller's list do not affect Bytes.
            return new Immediate(type, value.ToArray());
        }

        private ulong ToULong()
        {
            // Multi-byte values are decoded in BitConverter's platform byte order; a length such
            // as 3 throws.
            switch (Bytes.Length)
            {
                case 1:
                    return Bytes[0];
                case 2:
                    return BitConverter.ToUInt16(Bytes, 0);
                case 4:
                    return BitConverter.ToUInt32(Bytes, 0);
                case 8:
                    return BitConverter.ToUInt64(Bytes, 0);
                default:
                    throw new BuilderException($"Wrong number of bytes for immediate encoding: {Bytes.Length}");
            }
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Immediate<{Type.Name}> {Value}";

        public bool Equals(IMC7PlusValue other)
        {
            // Byte length is not compared, so a 2-byte and a 4-byte immediate with the same
            // PlusType and value are equal.
            return other is Immediate immediate &&
                   Equals(Type.PlusType, other.Type.PlusType) &&
                   Value == immediate.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Immediate) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)Type.PlusType * 397) ^ Value.GetHashCode();
            }
        }
    }
}
