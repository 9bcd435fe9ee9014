/*
 * A memory area with a bit size in which named allocations of a type, optionally at a given offset
 * and with an initializer, yield Pointers; allocations and initializers can then be listed, looked
 * up, changed and dumped. The delegate builds a Pointer from a name, type, offset and bit size.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.IO;

namespace AX.Target.MC7plus.Memory {

    [NotNull]
    internal delegate Pointer PointerFactory([NotNull] string name, [NotNull] IMC7plusType type, Offset offset, uint bitSize);

    internal interface IMemory {
        uint BitSize { get; }
        [NotNull]
        Pointer Allocate([NotNull] string name, [NotNull] IMC7plusType type, [CanBeNull] IMemoryInitializer initializer = null);

        /// <summary>
        /// Takes the offset as an in parameter, read-only by reference, and places the allocation
        /// there, while the overload above takes no offset.
        /// </summary>
        [NotNull]
        Pointer Allocate([NotNull] string name, [NotNull] IMC7plusType type, in Offset offset, [CanBeNull] IMemoryInitializer initializer = null);

        [NotNull]
        Pointer GetAt(Offset offset);

        [NotNull]
        IEnumerable<(FullyQualifiedName name, Pointer pointer)> GetAllocations();

        [NotNull]
        IEnumerable<(FullyQualifiedName name, Pointer pointer, MC7plus.Memory.Initializer.IMemoryInitializer initializer)> GetAllocationsWithInitializers();

        /// <summary>
        /// Unlike GetAt, this lookup is nullable, so a name with no allocation may return null.
        /// </summary>
        [CanBeNull]
        Pointer GetAllocation(FullyQualifiedName name);

        /// <summary>
        /// The two SetInitializer overloads address their target by offset or by name; both need a
        /// non-null initializer.
        /// </summary>
        void SetInitializer(Offset offset, [NotNull] IMemoryInitializer initializer);

        void SetInitializer(FullyQualifiedName name, [NotNull] IMemoryInitializer initializer);

        // ReSharper disable once InvalidXmlDocComment
        /// <remarks>Just to keep the same "selection" signature as for interfaces.</remarks>
        [NotNull]
        IReadOnlyCollection<(Offset offset, IMemoryInitializer initializer)> GetInitializers();

        /// <remarks>Could also be implemented as extension using GetInitializers. Might be faster, though.</remarks>
        [NotNull]
        IReadOnlyCollection<(Offset offset, byte[] bytes)> GetInitialValues();
        
        void Dump([NotNull] TextWriter writer);
    }
}
