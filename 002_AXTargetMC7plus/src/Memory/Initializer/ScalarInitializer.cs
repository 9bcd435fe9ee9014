/*
 * Initializer for a single value: its raw bytes come back unchanged as one piece at the given
 * offset, and it holds no nested initializers.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.Memory.Initializer
{
    internal class ScalarInitializer : IMemoryInitializer
    {
        /// <summary>
        /// The same array object is handed out by every GetInitialBytes call.
        /// </summary>
        public byte[] Bytes { get; }

        public ScalarInitializer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public IEnumerable<IMemoryInitializer> GetContainedInitializers()
        {
            return System.Array.Empty<IMemoryInitializer>();
        }

        public IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset)
        {
            return new[] { (baseOffset, Bytes) };
        }
    }
}
