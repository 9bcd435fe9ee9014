using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.MC7plus.Writer.Loadable
{
    /// <inheritdoc />
    internal class DataBlock : IDefinition
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DataBlock" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public DataBlock(in FullyQualifiedName name, [CanBeNull] IDefinitionsTable? definitionsTable = null)
        {
            Name = name;
            Symbol = new LinkerSymbol(name.ToString());
            // Both memories share the definitions table but differ in factory, so volatile
            // allocations get DI addresses and retained ones DB addresses, all under this block's
            // symbol.
            volatileMemory = new Memory.Memory(new OptimizedAlignmentProvider(), new PointerFactory(VolatileFactory), definitionsTable);
            retainMemory = new Memory.Memory(new OptimizedAlignmentProvider(), new PointerFactory(RetainFactory), definitionsTable);
        }

        /// <inheritdoc />
        public long Timestamp => BitConverter.ToInt64(Signature, 0);

        /// <inheritdoc />
        public FullyQualifiedName Name { get; }

        /// <inheritdoc />
        public LinkerSymbol Symbol { get; }

        /// <inheritdoc />
        public IMemory VolatileMemory => volatileMemory;

        /// <inheritdoc />
        public IMemory RetainMemory => retainMemory;

        /// <inheritdoc />
        public byte[] Signature => Memory.Memory.CalculateSignature(VolatileMemory.GetAllocations().Concat(RetainMemory.GetAllocations())).SignatureBytes;

        /// <inheritdoc />
        public IEnumerable<(FullyQualifiedName Name, Pointer Allocation)> GetAllAllocations()
        {
            // Volatile allocations come first, then retained ones; callers that build a signature
            // or layout from this sequence depend on that order.
            return volatileMemory.GetAllocations().Concat(retainMemory.GetAllocations());
        }

        /// <inheritdoc />
        public Pointer? GetAllocation(FullyQualifiedName name)
        {
            // Volatile memory is searched first, so if both memories hold the same name the
            // volatile allocation wins.
            return volatileMemory.GetAllocation(name) ?? retainMemory.GetAllocation(name);
        }

        /// <inheritdoc />
        public void SetInitializer(Area area, Offset offset, IMemoryInitializer initializer)
        {
            // DB addresses go to retained memory and DI addresses to volatile memory, matching the
            // areas handed out by the two pointer factories.
            switch (area)
            {
                case Area.DB:
                    retainMemory.SetInitializer(offset, initializer);
                    break;

                case Area.DI:
                    volatileMemory.SetInitializer(offset, initializer);
                    break;

                default:
                    // Any other area cannot belong to a data block, so it is rejected instead of
                    // being silently ignored.
                    throw new BuilderException($"Unknown DB area {area}");
            }
        }

        /// <summary>
        ///     Factory method for <see cref="volatileMemory" />.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="bitSize">The bit size.</param>
        /// <returns>The new <see cref="MC7plus.Memory.Pointer" />.</returns>
        [NotNull]
        private Pointer VolatileFactory(string name, [NotNull] IMC7plusType type, Offset offset, uint bitSize)
        {
            // The property is copied into a local because the Address constructor takes it by
            // in-reference.
            var symbol = Symbol;
            var address = new Address(in symbol, Area.DI, in offset);
            return new Pointer(in address, type, bitSize);
        }

        /// <summary>
        ///     Factory method for <see cref="retainMemory" />.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="bitSize">The bit size.</param>
        /// <returns>The new <see cref="MC7plus.Memory.Pointer" />.</returns>
        [NotNull]
        private Pointer RetainFactory(string name, [NotNull] IMC7plusType type, Offset offset, uint bitSize)
        {
            // The property is copied into a local because the Address constructor takes it by
            // in-reference.
            var symbol = Symbol;
            var address = new Address(in symbol, Area.DB, in offset);
            return new Pointer(in address, type, bitSize);
        }

        /// <summary>
        /// The volatile memory.
        /// </summary>
        [NotNull]
        private readonly Memory.Memory volatileMemory;

        /// <summary>
        /// The retain memory.
        /// </summary>
        [NotNull]
        private readonly Memory.Memory retainMemory;
    }
}
