/*
 * A memory area for immediate values, allocated by type and initializer, whose contents can be
 * read or written as one byte array and dumped as text.
 */
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using System.IO;

namespace AX.Target.MC7plus.Memory {
    internal interface IImmediateMemory {
        [NotNull]
        Pointer Allocate([NotNull] IMC7plusType type, [NotNull] IMemoryInitializer initializer);

        void SetBytes([NotNull] byte[] value);

        [NotNull]
        byte[] GetBytes();

        void Dump([NotNull] TextWriter writer);
    }
}
