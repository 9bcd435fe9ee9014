/*
 * Keeps symbols that live outside the block: allocations get names and types but no layout,
 * because every pointer is built as an extern address from the allocation name alone. Initializers
 * are kept in a side dictionary keyed by name rather than by offset. Each operation that needs an
 * offset throws `BuilderException`, and the reported bit size is always zero. A nested alignment
 * provider keeps string types unchanged and sends every other type through the optimized provider.
 */
using System;
using System.Collections.Generic;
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

    internal class ExternMemory : IMemory
    {
        /// <summary>
        /// Still tracks names and types, but its pointer factory ignores offset and size.
        /// </summary>
        [NotNull]
        private IMemory Impl { get; }

        /// <summary>
        /// Keyed by the allocation name converted to a linker symbol, because no offsets exist to
        /// key on.
        /// </summary>
        [NotNull]
        private IDictionary<LinkerSymbol, IMemoryInitializer> Initializers { get; } =
            new Dictionary<LinkerSymbol, IMemoryInitializer>();

        public ExternMemory()
        {
            // The factory discards the computed type, offset and size, so every pointer is an
            // extern address with a zero offset, typed by the allocated type it receives.
            Impl = new Memory(new ExternAlignmentProvider(), new PointerFactory((name, type, offset, size) =>
                new Pointer(new Address(name), type)
            ));
        }

        /// <summary>
        /// Extern symbols take up no space in this block, whatever was allocated.
        /// </summary>
        public uint BitSize => 0;

        public Pointer Allocate(string name, IMC7plusType type, IMemoryInitializer? initializer = null)
        {
            var ptr = Impl.Allocate(name, type, initializer);
            // An allocation without an initializer leaves any earlier entry under that name in
            // place.
            if (initializer != null)
            {
                Initializers[name] = initializer;
            }

            return ptr;
        }

        /// <summary>
        /// The public overload throws, and the explicit interface implementation below forwards
        /// here, so calls through `IMemory` throw as well.
        /// </summary>
        public Pointer Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer? initializer = null)
        {
            throw new BuilderException("Cannot allocate at specific offset in extern memory");
        }

        public Pointer GetAt(Offset offset)
        {
            throw new BuilderException("Cannot get offset in extern memory");
        }

        public IEnumerable<(FullyQualifiedName name, Pointer pointer)> GetAllocations() => Impl.GetAllocations();

        public IEnumerable<(FullyQualifiedName name, Pointer pointer, IMemoryInitializer? initializer)>
            GetAllocationsWithInitializers() =>
            GetAllocations()
                .Select(a =>
                {
                    // A name with no stored initializer leaves `init` null, so the tuple carries
                    // null instead of failing.
                    Initializers.TryGetValue(a.name.ToString(), out var init);
                    return (a.name, a.pointer, init);
                });

        public Pointer? GetAllocation(FullyQualifiedName name) => Impl.GetAllocation(name);

        public void SetInitializer(Offset offset, IMemoryInitializer initializer)
        {
            throw new BuilderException("Cannot set initializer with offset in extern memory");
        }

        public void SetInitializer(FullyQualifiedName name, IMemoryInitializer initializer)
        {
            // Adds or replaces the entry, even when no allocation under that name exists.
            Initializers[name.ToString()] = initializer;
        }

        public IReadOnlyCollection<(Offset, IMemoryInitializer?)> GetInitializers()
        {
            throw new BuilderException("Cannot get initializers with offset in extern memory");
        }

        public IReadOnlyCollection<(Offset, byte[])> GetInitialValues()
        {
            throw new BuilderException("Cannot get initializers with offset in extern memory");
        }

        public void Dump(TextWriter writer)
        {
            writer.WriteLine("Extern");
            writer.WriteLine("--------------------------------");
            foreach (var (name, pointer) in GetAllocations())
            {
                writer.WriteLine($"{name} : {pointer.Type.Name}");
            }

            writer.WriteLine();
        }

        Pointer IMemory.Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer? initializer)
            => Allocate(name, type, in offset, initializer);

        /// <summary>
        /// Strings keep their declared type, so their full type stays intact for the extern symbol;
        /// every other type goes through the base provider.
        /// </summary>
        private class ExternAlignmentProvider : OptimizedAlignmentProvider
        {
            public override IMC7plusType GetAllocatedType(IMC7plusType type) =>
                type.PlusType == MC7plus.PlusType.__String ? type : base.GetAllocatedType(type);
        }
    }
}
