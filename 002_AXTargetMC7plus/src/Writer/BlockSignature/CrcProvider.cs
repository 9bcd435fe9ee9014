using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.MC7plus.Writer.BlockSignature
{
    internal static class CRCProvider
    {
        /// <summary>
        /// Calculate the crc32.
        /// </summary>
        /// <param name="signature">The bytes are processed in reverse order</param>
        /// <returns>The crc32 value for the fromat as used in the include files.</returns>
        public static uint GetCRC(Byte[] signature)
        {
            // The bytes are reversed before hashing; feeding them in stored order gives a
            // different value.
            IEnumerable<Byte> bytes = signature.Reverse();

            var crc = new CRC32(0);
            foreach (var byteValue in bytes)
            {
                crc.Add(byteValue);
            }

            return crc.Crc32;
        }
    }
}
