/*
 * Holds the constants of one block in a private memory, naming each allocation in sequence.
 * Pointers get an area picked by block type: L for FC, DL for OB, and `__Extern` otherwise. As an
 * alternative, `SetBytes` can load a whole raw byte buffer, but only into still-empty memory.
 * `GetBytes` rebuilds a flat byte array from the initial values of whatever was allocated.
 */
using System;
using System.IO;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory
{
    using MC7plus = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

    internal class ImmediateMemory : IImmediateMemory
    {
        [NotNull]
        private IMemory Impl { get; }

        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        private BlockType BlockType { get; }

        /// <summary>
        /// Increments with each constant, so the generated names do not repeat within this
        /// instance.
        /// </summary>
        private int AllocationCounter { get; set; }

        public ImmediateMemory(BlockType blockType)
        {
            BlockType = blockType;
            AlignmentProvider = new OptimizedAlignmentProvider();
            Impl = new Memory(AlignmentProvider, new PointerFactory(CreatePointer));
        }

        public Pointer Allocate(IMC7plusType type, IMemoryInitializer? initializer)
        {
            // The first call yields "const_0", the next "const_1".
            var name = $"const_{AllocationCounter++}";
            return Impl.Allocate(name, type, initializer);
        }

        public void SetBytes(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The buffer is laid out starting at the beginning of memory, so any earlier constant
            // would make it the second allocation.
            if (Impl.BitSize > 0)
            {
                throw new BuilderException($"Can only set bytes on empty immediate memory.");
            }

            // An empty array allocates nothing, leaving the bit size at zero, so `GetBytes` later
            // returns an empty array.
            if (value.Length == 0)
            {
                return;
            }

            // For three input bytes this builds an array indexed 0..2 of 8-bit `__Byte` elements,
            // with each element initialized from one source byte.
            var bufferType = new MC7PlusArray("Buffer", new[] {new Dimension(0, value.Length - 1)},
                new MC7plusType(MC7plus.PlusType.__Byte, 8), 8);
            bufferType.DefaultInitializer = new ArrayInitializer(bufferType,
                value.Select(b => new ScalarInitializer(new[] {b})).ToArray()
            );

            Impl.Allocate("ilt", bufferType);
        }

        public byte[] GetBytes()
        {
            if (Impl.BitSize == 0)
            {
                return Array.Empty<byte>();
            }

            // With a bit size of 24 the buffer is 3 bytes. Each allocation's initial bytes are
            // copied in at its byte offset, and gaps left by alignment stay zero.
            var buffer = new byte[Impl.BitSize / 8];
            foreach (var (offset, bytes) in Impl.GetInitialValues())
            {
                Array.Copy(bytes, 0, buffer, offset.Bytes, bytes.Length);
            }

            return buffer;
        }

        public uint BitSize => Impl.BitSize;

        public void Dump(TextWriter writer)
        {
            Impl.Dump(writer);
        }

        [NotNull]
        private Pointer CreatePointer(string name, [NotNull] IMC7plusType type, Offset offset, uint size)
        {
            // Local functions read `BlockType` when called, so the area matches the block type
            // given to the constructor.
            MC7plus.Area GetArea()
            {
                switch (BlockType)
                {
                    case BlockType.FC:
                        return MC7plus.Area.L;
                    case BlockType.OB:
                        return MC7plus.Area.DL;
                    default:
                        return MC7plus.Area.__Extern;
                }
            }

            var address = new Address(GetArea(), offset);
            return new Pointer(address, type);
        }
    }
}
