/*
 * Turns an array's element initializers into (bit offset, bytes) pieces by placing each element's
 * output at its slot in the array and joining the results; each element initializer decides its
 * own bytes.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory.Initializer
{
    internal class ArrayInitializer : IMemoryInitializer
    {
        [NotNull]
        private IMC7plusArray Array { get; }

        [NotNull]
        [ItemNotNull]
        private IReadOnlyList<IMemoryInitializer> ElementInitializers { get; }

        public ArrayInitializer([NotNull] IMC7plusArray array, [NotNull] [ItemNotNull] IReadOnlyList<IMemoryInitializer> elementInitializers)
        {
            Array = array;
            ElementInitializers = elementInitializers;
        }

        public IEnumerable<IMemoryInitializer> GetContainedInitializers()
        {
            return ElementInitializers;
        }

        /// <summary>
        /// Element i starts at baseOffset plus i times the padded element size, so with 16-bit
        /// padded elements and base 32, elements 0, 1 and 2 land at 32, 48 and 64; elements beyond
        /// the initializer count get no pieces.
        /// </summary>
        public IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset)
        {
            uint paddedBitSizeOfElementType = Array.PaddedBitSizeOfElementType;
            var result = new List<(Offset Offset, byte[])>();
            for (int i = 0; i < ElementInitializers.Count; i++)
            {
                IMemoryInitializer initializer = ElementInitializers[i];

                var nextOffset = new Offset(baseOffset.OffsetBits + (ulong)i * paddedBitSizeOfElementType);
                result.AddRange(initializer.GetInitialBytes(nextOffset));
            }

            return result;
        }
    }
}
