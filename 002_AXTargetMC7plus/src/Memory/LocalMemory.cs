/*
 * Manages a block's temporary stack: named and generated allocations go into a main memory, and
 * the largest bit size seen is kept as the block's size. Values that must leave native slots are
 * spilled into a second memory, which is created on the first spill. That spill memory starts at
 * the high-water mark reached so far and pushes the same high-water mark upward as it grows. Names
 * map to their latest pointer for lookup, and `Dump` writes the main memory followed by any spill
 * area.
 */
using System.Collections.Generic;
using System.IO;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory
{
    internal class LocalMemory : ILocalMemory
    {
        [NotNull]
        private IMemory TsLMemory { get; }

        [CanBeNull]
        private NativeSpillMemory? SpillMemory { get; set; }

        /// <summary>
        /// A repeated name overwrites the earlier pointer, so `GetValue` returns the latest
        /// allocation.
        /// </summary>
        [NotNull]
        private IDictionary<string, Pointer> NamedAllocations { get; } = new Dictionary<string, Pointer>();

        [NotNull]
        private PointerFactory PointerFactory { get; }

        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        /// <summary>
        /// High-water mark, which only grows, taken over both the main memory and the spill area.
        /// </summary>
        private uint MaxStackBitSize { get; set; }

        private uint NextTempAllocNumber { get; set; }

        public uint BitSize => MaxStackBitSize;

        public LocalMemory([NotNull] PointerFactory pointerFactory)
        {
            PointerFactory = pointerFactory;
            AlignmentProvider = new OptimizedAlignmentProvider();
            TsLMemory = new Memory(AlignmentProvider, pointerFactory);
        }


        public Pointer Allocate(string name, IMC7plusType type, IMemoryInitializer? initializer = null)
        {
            var pointer = TsLMemory.Allocate(name, type, initializer);
            // Updates the high-water mark before returning, so `BitSize` already counts this
            // allocation.
            CalculateMaxStackBitSize();
            NamedAllocations[name] = pointer;

            return pointer;
        }

        public Pointer Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer? initializer = null)
        {
            var pointer = TsLMemory.Allocate(name, type, offset, initializer);
            CalculateMaxStackBitSize();
            NamedAllocations[name] = pointer;

            return pointer;
        }

        public Pointer GetAt(Offset offset) => TsLMemory.GetAt(offset);

        public IEnumerable<(FullyQualifiedName name, Pointer pointer)> GetAllocations() =>
            TsLMemory.GetAllocations();

        public IEnumerable<(FullyQualifiedName name, Pointer pointer, IMemoryInitializer? initializer)>
            GetAllocationsWithInitializers() =>
            TsLMemory.GetAllocationsWithInitializers();


        public void SetInitializer(Offset offset, IMemoryInitializer initializer)
            => TsLMemory.SetInitializer(offset, initializer);

        public void SetInitializer(FullyQualifiedName name, IMemoryInitializer initializer)
            => TsLMemory.SetInitializer(name, initializer);

        public IReadOnlyCollection<(Offset, IMemoryInitializer?)> GetInitializers() =>
            TsLMemory.GetInitializers();

        public IReadOnlyCollection<(Offset, byte[])> GetInitialValues() =>
            TsLMemory.GetInitialValues();

        public void Dump(TextWriter writer)
        {
            TsLMemory.Dump(writer);
            SpillMemory?.Dump(writer);
        }

        public Pointer Allocate(IMC7plusType type, IMemoryInitializer? initializer)
        {
            // Names are "$Temp0", "$Temp1" and so on. They pass through the named overload, so
            // they are also found by `GetValue`.
            var name = $"$Temp{NextTempAllocNumber++}";
            return Allocate(name, type, initializer);
        }

        public Pointer? GetValue(string name)
        {
            // An unknown name leaves `ptr` null, which is returned instead of throwing.
            NamedAllocations.TryGetValue(name, out var ptr);
            return ptr;
        }

        public Pointer SpillVirtual(NativeSlot nativeSlot)
        {
            // Created on the first spill, so its start offset is the high-water mark at that
            // moment.
            if (SpillMemory == null)
            {
                SpillMemory = new NativeSpillMemory(this);
            }

            return SpillMemory.Spill(nativeSlot);
        }

        private void CalculateMaxStackBitSize()
        {
            if (TsLMemory.BitSize > MaxStackBitSize)
            {
                MaxStackBitSize = TsLMemory.BitSize;
            }
        }

        public Pointer? GetAllocation(FullyQualifiedName name)
            => TsLMemory.GetAllocation(name);

        Pointer IMemory.Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer? initializer)
            => Allocate(name, type, in offset, initializer);

        private class NativeSpillMemory
        {
            [NotNull]
            private LocalMemory LocalMemory { get; }

            [NotNull]
            private Memory Memory { get; }

            private IDictionary<NativeSlot, Address> SpilledNatives { get; }

            private uint InitialOffset { get; }

            public NativeSpillMemory([NotNull] LocalMemory localMemory)
            {
                LocalMemory = localMemory;
                // For example, with 64 bits already used, spilled slots begin at bit 64.
                InitialOffset = localMemory.MaxStackBitSize;
                Memory = new Memory(localMemory.AlignmentProvider, localMemory.PointerFactory, InitialOffset);
                SpilledNatives = new Dictionary<NativeSlot, Address>();
            }

            public Pointer Spill(NativeSlot nativeSlot)
            {
                var size = nativeSlot.GetSpillBitSize();
                // A slot spilled again gets its first address back, with a type rebuilt from the
                // slot's current spill size; no new space is taken.
                if (SpilledNatives.TryGetValue(nativeSlot, out var ptr))
                {
                    return new Pointer(ptr, new MC7plusType(nativeSlot.Type.PlusType, size));
                }

                // Allocation names are "$" plus the slot's string form.
                var spillPointer = Memory.Allocate($"${nativeSlot}",
                    new MC7plusType(nativeSlot.Type.PlusType, size));
                CalculateMaxStackBitSize();
                ptr = spillPointer.Address;

                SpilledNatives.Add(nativeSlot, ptr);
                return spillPointer;
            }

            public void Dump([NotNull] TextWriter writer)
            {
                writer.WriteLine("Spill");
                writer.WriteLine("--------------------------------");
                Memory.Dump(writer);
            }

            private void CalculateMaxStackBitSize()
            {
                // Spill offsets start at `InitialOffset`, so it is added back: 64 bits initial
                // plus 32 spilled gives a high-water mark of 96.
                var totalSize = Memory.BitSize + InitialOffset;
                if (totalSize > LocalMemory.MaxStackBitSize)
                {
                    LocalMemory.MaxStackBitSize = totalSize;
                }
            }
        }
    }
}
