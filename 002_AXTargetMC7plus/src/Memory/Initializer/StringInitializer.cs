/*
 * Builds the initial image of a string: a maximum-length field, a current-length field, then one
 * piece per character, each at its own bit offset. The constructor checks the character type and
 * the length, and GetInitialBytes picks a one-byte or two-byte layout from the character bit size.
 */
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory.Initializer
{
    internal class StringInitializer : IMemoryInitializer
    {
        private ushort MaxLength { get; }

        private ushort Length { get; }

        private byte[] InitialValue { get; }

        private uint BitSizeOfCharType { get; }

        public StringInitializer([NotNull] IMC7plusType charType, uint maxLength, [NotNull] byte[] initialValue)
        {
            switch (charType.PlusType)
            {
                case PlusType.B_Char:
                case PlusType.D_Char:
                    break;
                default:
                    throw new BuilderException("Invalid type for character of string initializer.");
            }

            BitSizeOfCharType = charType.BitSize;
            MaxLength = (ushort)maxLength;
            // Length counts whole characters: 3 bytes of 8-bit characters give 24 / 8 = 3, and
            // with 16-bit characters a trailing odd byte is dropped by the integer division.
            Length = (ushort)((initialValue.Length * 8) / BitSizeOfCharType);
            InitialValue = initialValue;

            // A value with more characters than MaxLength is rejected here rather than cut off.
            if (Length > MaxLength)
            {
                throw new BuilderException($"String initializer value exceeds max length of {maxLength}.");
            }
        }

        public IEnumerable<IMemoryInitializer> GetContainedInitializers()
        {
            return Array.Empty<IMemoryInitializer>();
        }

        public IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset)
        {
            var result = new List<(Offset offset, byte[])>();

            // With 8-bit characters, maxLength 10 and three bytes of text give (base,[10]),
            // (base+8,[3]), then the three characters at base+16, base+24 and base+32.
            if (BitSizeOfCharType == 8)
            {
                result.Add((baseOffset, new [] { (byte)MaxLength }));
                var currentOffset = IncreaseOffset(baseOffset);
                result.Add((currentOffset, new [] { (byte) Length }));
                for (int i = 0; i < Length; i++)
                {
                    currentOffset = IncreaseOffset(currentOffset);
                    var nextBytes = new[] { InitialValue[i] };
                    result.Add((currentOffset, nextBytes));
                }

                return result;
            }

            // Any character size other than 8 takes this path: both length fields are written as
            // two bytes by BitConverter, and each character takes two consecutive bytes of
            // InitialValue while offsets advance by BitSizeOfCharType.
            result.Add((baseOffset, BitConverter.GetBytes(MaxLength)));
            var nextOffset = IncreaseOffset(baseOffset);
            result.Add((nextOffset, BitConverter.GetBytes(Length)));
            for (int i = 0; i < Length; i++)
            {
                nextOffset = IncreaseOffset(nextOffset);
                var nextBytes = new[] { InitialValue[i * 2], InitialValue[i * 2 + 1] };
                result.Add((nextOffset, nextBytes));
            }

            return result;
        }

        private Offset IncreaseOffset(Offset currentOffset)
        {
            return new Offset(currentOffset.OffsetBits + BitSizeOfCharType);
        }
    }
}
