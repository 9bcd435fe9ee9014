/*
 * Shared initializer that yields neither nested initializers nor bytes, so the memory it covers
 * gets no initial pieces; the private constructor makes Instance the only object.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.Memory.Initializer
{
    internal class NullInitializer : IMemoryInitializer
    {
        private NullInitializer()
        {
        }

        public static IMemoryInitializer Instance { get; } = new NullInitializer();

        public IEnumerable<IMemoryInitializer> GetContainedInitializers()
        {
            return System.Array.Empty<IMemoryInitializer>();
        }

        public IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset)
        {
            return System.Array.Empty<(Offset, byte[])>();
        }
    }
}
