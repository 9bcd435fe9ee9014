/*
 * Normalizes a signature to exactly eight bytes. Shorter input overwrites the front of a fixed
 * eight-byte fill pattern, and longer input is cut to its first eight bytes. Null is rejected. The
 * text form lists the bytes as comma-separated hex inside brackets.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.Memory
{
    internal readonly struct MC7plusSignature
    {
        public byte[] SignatureBytes { get; }

        private MC7plusSignature(byte[] signatureBytes)
        {
            SignatureBytes = signatureBytes;
        }

        public static MC7plusSignature FromByteArray(byte[] signatureBytes)
        {
            if (signatureBytes == null)
            {
                throw new ArgumentNullException(nameof(signatureBytes));
            }

            var bytes = signatureBytes;
            // With three input bytes, the first three positions take the input and the last five
            // keep the fill values from the literal.
            if (bytes.Length < 8)
            {
                bytes = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8 };
                Array.ConstrainedCopy(signatureBytes, 0, bytes, 0, signatureBytes.Length);
            }

            // Only checked on the original array; a padded array is exactly eight bytes and skips
            // this.
            if (bytes.Length > 8)
            {
                bytes = new byte[8];
                Array.ConstrainedCopy(signatureBytes, 0, bytes, 0, 8);
            }

            return new MC7plusSignature(bytes);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // `BitConverter` yields uppercase hex joined by dashes, for example "0A-FF", which
            // becomes "[0A,FF]".
            return "[" + BitConverter.ToString(SignatureBytes).Replace("-", ",") + "]";
        }
    }
}
