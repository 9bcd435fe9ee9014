/*
 * Keeps a bit-addressed memory area of named allocations, the initializers for them and a
 * signature derived from their layout. Each allocation request resolves its type and offset
 * through the alignment provider, creates a pointer through the pointer factory, and records the
 * pointer by name and its initializer by offset. It also registers the pointer in the optional
 * definitions table. CalculateSignature hashes the layout and caches the result. From then on, any
 * further allocation throws. Dump and ToString render the layout per area, walking structs, arrays
 * and strings recursively and showing initial values decoded from the initializers' bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory
{
    /// <summary>
    /// The running end offset, the name map and the initializer list together form the state.
    /// AllocateInternal is the only place that updates all three.
    /// </summary>
    internal class Memory : IMemory
    {
        /// <summary>
        /// Pointers keyed by name. Allocating an existing name again replaces the pointer, but the
        /// earlier initializer entry stays in Initializers.
        /// </summary>
        [NotNull]
        private IDictionary<FullyQualifiedName, Pointer> Allocations { get; } = new Dictionary<FullyQualifiedName, Pointer>();

        /// <summary>
        /// Offset/initializer pairs in insertion order. Lookups match only on OffsetBits and take
        /// the first hit.
        /// </summary>
        [NotNull]
        private List<(Offset offset, IMemoryInitializer initializer)> Initializers { get; } = new();

        /// <summary>
        /// Null until CalculateSignature runs. Once it is set, CheckImmutable rejects new
        /// allocations.
        /// </summary>
        private MC7plusSignature? Signature { get; set; }

        [NotNull]
        private PointerFactory PointerFactory { get; }

        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        /// <summary>
        /// Start of the area in bits. BitSize is measured from here, so memory starting at 64 whose
        /// furthest allocation ends at 96 reports 32 bits.
        /// </summary>
        private uint InitialOffset { get; }

        /// <summary>
        /// Running end offset in bits. It only grows, through Math.Max in AllocateInternal.
        /// </summary>
        private uint Offset { get; set; }

        [CanBeNull]
        private IDefinitionsTable DefinitionsTable { get; }

        /// <summary>
        /// Same as the full constructor with the area starting at bit 0.
        /// </summary>
        public Memory([NotNull] IAlignmentProvider alignmentProvider, [NotNull] PointerFactory pointerFactory, [CanBeNull] IDefinitionsTable definitionsTable = null)
            : this(alignmentProvider, pointerFactory, 0U, definitionsTable)
        {
        }

        /// <summary>
        /// Offset and InitialOffset start equal, so BitSize is 0 until something is allocated.
        /// </summary>
        public Memory([NotNull] IAlignmentProvider alignmentProvider, [NotNull] PointerFactory pointerFactory, uint initialOffset, [CanBeNull] IDefinitionsTable definitionsTable = null)
        {
            this.PointerFactory = pointerFactory;
            this.AlignmentProvider = alignmentProvider;
            this.Offset = initialOffset;
            this.DefinitionsTable = definitionsTable;
            this.InitialOffset = initialOffset;
        }

        /// <summary>Gets size in bits.</summary>
        public uint BitSize => this.Offset - this.InitialOffset;

        /// <summary>
        /// Shared end of both Allocate overloads. The type and offset arrive already resolved, and
        /// the bit size comes from the alignment provider, not from the type itself.
        /// </summary>
        [NotNull]
        private Pointer AllocateInternal(string name, IMC7plusType type, in Offset offset, IMemoryInitializer initializer)
        {
            this.CheckImmutable();
            var size = this.AlignmentProvider.GetBitSize(type);
            var pointer = this.PointerFactory.Invoke(name, type, offset, size);
            // The running offset moves to the furthest end seen so far. An explicit allocation
            // placed below earlier ones leaves it where it is. For example, an explicit 16-bit
            // allocation at bit 32 sets the offset to 48, unless it was already higher.
            this.Offset = Math.Max(this.Offset, (uint)offset.OffsetBits + size);
            // A missing initializer falls back to the type's default. Only if that is also missing
            // does the allocation fail.
            if (initializer is null)
            {
                initializer = type.DefaultInitializer;
            }

            if (initializer is null)
            {
                throw new BuilderException($"Allocating type {type.Name} w/o type initializer.");
            }

            // NullInitializer entries are not stored. Such allocations contribute no initial
            // bytes, and GetInitializer returns null for them.
            if (initializer is not NullInitializer)
            {
                this.Initializers.Add((offset, initializer));
            }

            // The indexer overwrites silently, so a duplicate name keeps only the latest pointer.
            this.Allocations[name] = pointer;
            // With a definitions table present, every allocation is also published as a linkable
            // definition under its name.
            this.DefinitionsTable?.AddDefinition(new LinkableAllocation(name, pointer));
            return pointer;
        }

        /// <summary>
        /// Automatic placement: the type is first replaced by its allocated form, and that form
        /// decides the alignment applied to the running offset.
        /// </summary>
        public Pointer Allocate(string name, IMC7plusType type, IMemoryInitializer initializer = null)
        {
            var alignedType = this.AlignmentProvider.GetAllocatedType(type);
            // The aligned offset is derived from the running offset, the highest end of all
            // allocations so far.
            var offset = this.AlignmentProvider.GetAlignedOffset(alignedType, this.Offset);
            return this.AllocateInternal(name, alignedType, new Offset(offset), initializer);
        }

        /// <summary>
        /// Explicit placement: the offset is used exactly as given, with only the type mapped to
        /// its allocated form. Overlaps with existing allocations are not checked here.
        /// </summary>
        public Pointer Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer initializer = null)
        {
            IMC7plusType alignedType = this.AlignmentProvider.GetAllocatedType(type);
            return this.AllocateInternal(name, alignedType, offset, initializer);
        }

        /// <summary>
        /// Linear scan over all pointers comparing whole Offset values with Equals. Throws instead
        /// of returning null when nothing starts there.
        /// </summary>
        public Pointer GetAt(Offset offset)
        {
            return this.Allocations.Values.FirstOrDefault(a => a.Address.Offset.Equals(offset))
                   ?? throw new BuilderException($"No allocation at {offset} in memory.");
        }

        /// <summary>
        /// Name/pointer pairs in dictionary enumeration order, not offset order.
        /// </summary>
        public IEnumerable<(FullyQualifiedName name, Pointer pointer)> GetAllocations()
        {
            return this.Allocations.Select(a => (a.Key, a.Value));
        }

        /// <summary>
        /// Pairs each allocation with the initializer stored at its start offset, or null when none
        /// was recorded.
        /// </summary>
        public IEnumerable<(FullyQualifiedName name, Pointer pointer, IMemoryInitializer? initializer)> GetAllocationsWithInitializers()
        {
            return this.GetAllocations().Select(a =>
            {
                return (a.name, a.pointer, this.GetInitializer(a.pointer.Address.Offset));
            });
        }

        [CanBeNull]
        private IMemoryInitializer GetInitializer(Offset offset)
        {
            int index = this.Initializers.FindIndex(e =>
                e.offset.OffsetBits == offset.OffsetBits);
            if (index < 0)
            {
                return null;
            }

            return this.Initializers[index].initializer;
        }

        /// <summary>
        /// Replaces or adds the initializer at an offset. A replaced entry is removed and appended,
        /// so it moves to the end and GetInitialValues yields its bytes last.
        /// </summary>
        public void SetInitializer(Offset offset, IMemoryInitializer initializer)
        {
            int index = this.Initializers.FindIndex(
                i => i.offset.OffsetBits == offset.OffsetBits);
            if (index < 0)
            {
                this.Initializers.Add((offset, initializer));
                return;
            }

            this.Initializers.RemoveAt(index);
            this.Initializers.Add((offset, initializer));
        }

        /// <summary>
        /// Resolves the name to its start offset first. An unknown name throws instead of creating
        /// an entry.
        /// </summary>
        public void SetInitializer(FullyQualifiedName name, IMemoryInitializer initializer)
        {
            var allocation = this.GetAllocation(name) ?? throw new BuilderException($"No allocation {name} found.");
            this.SetInitializer(allocation.Address.Offset, initializer);
        }

        /// <summary>
        /// Returns the live list, so later SetInitializer or Allocate calls show through to callers
        /// holding it.
        /// </summary>
        public IReadOnlyCollection<(Offset offset, IMemoryInitializer initializer)> GetInitializers()
        {
            return this.Initializers;
        }

        /// <summary>
        /// Each initializer may yield several offset/byte chunks. They are flattened in list order
        /// and copied into an array, so the result does not change afterwards.
        /// </summary>
        public IReadOnlyCollection<(Offset offset, byte[] bytes)> GetInitialValues()
        {
            return this.Initializers.SelectMany(i => i.initializer.GetInitialBytes(i.offset)).ToArray();
        }

        /// <summary>
        /// The first call caches the signature and so freezes the memory against further
        /// allocations.
        /// </summary>
        public MC7plusSignature CalculateSignature()
        {
            if (this.Signature.HasValue)
            {
                return this.Signature.Value;
            }

            this.Signature = CalculateSignature(this.GetAllocations());
            return this.Signature.Value;
        }

        /// <summary>
        /// Allocations are sorted by bit offset; OrderBy is stable, so entries at the same offset
        /// keep their input order. For each one, the name, type text, bit size, offset and area are
        /// hashed back to back with no separators. BitConverter uses the machine's byte order for
        /// the numeric parts.
        /// </summary>
        public static MC7plusSignature CalculateSignature(IEnumerable<(FullyQualifiedName name, Pointer pointer)> allocations)
        {
            var orderedAllocations = allocations.OrderBy(a => a.pointer.Address.Offset.OffsetBits);
            using (var sha256 = SHA256.Create())
            {
                foreach ((FullyQualifiedName name, Pointer pointer) in orderedAllocations)
                {
                    var enc = Encoding.UTF8;
                    sha256.TransformBlock(enc.GetBytes(name.ToString()));
                    sha256.TransformBlock(enc.GetBytes(pointer.Type.AsMC7plusType().ToString()));
                    sha256.TransformBlock(BitConverter.GetBytes(pointer.BitSize));
                    sha256.TransformBlock(BitConverter.GetBytes(pointer.Address.Offset.OffsetBits));
                    sha256.TransformBlock(enc.GetBytes(pointer.Address.Area.ToString()));
                }

                // The final empty block completes the hash so that sha256.Hash can be read.
                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return MC7plusSignature.FromByteArray(sha256.Hash);
            }
        }

        /// <summary>
        /// Prints a header and then each area's allocations sorted by offset. A missing signature
        /// is computed without being cached, so dumping does not freeze the memory.
        /// </summary>
        public virtual void Dump(TextWriter writer)
        {
            IReadOnlyCollection<(Offset, byte[])> initialValues = this.GetInitialValues();
            MC7plusSignature signature = this.Signature ?? CalculateSignature(this.GetAllocations());
            writer.WriteLine("Signature: {0} (CRC: 0x{1:X})", signature.ToString(), CRCProvider.GetCRC(signature.SignatureBytes));
            // Bits are rounded up to whole bytes, for example 17 bits gives (17 + 7) / 8 = 3.
            writer.WriteLine("Size [bytes]: {0}", (this.BitSize + 7U) / 8U);
            writer.WriteLine("--------------------------------");
            writer.WriteLine();
            foreach (var memAreaGrouping in this.Allocations.Select(a => (pointer: a.Value, name: a.Key)).GroupBy(a => a.pointer.Address.Area))
            {
                writer.WriteLine("Area: {0}", memAreaGrouping.Key.ToString());
                writer.WriteLine("Offsets: Abs [Byte.Bit (Bits)] / Rel [Byte.Bit (Bits)]");
                writer.WriteLine("--------------------------------");
                foreach ((var pointer, var name) in memAreaGrouping.OrderBy(a => a.pointer.Address.Offset.OffsetBits))
                {
                    Offset offsetAbs = pointer.Address.Offset;
                    // Top-level entries have no parent, so the absolute and relative offsets shown
                    // are the same.
                    DumpType(name.ToString(), pointer.Type, offsetAbs, offsetAbs, string.Empty, initialValues, writer);
                }
            }
        }

        /// <summary>
        /// Gives the same text as Dump, collected into a string.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            var sw = new StringWriter();
            this.Dump(sw);
            return sw.ToString();
        }

        /// <summary>
        /// Writes the entry's own line first, then recurses into struct members, array elements or
        /// the string's layout, indented four more spaces. A string therefore shows its value on
        /// its own line and its character breakdown below it.
        /// </summary>
        private static void DumpType(string name, IMC7plusType type, Offset offsetAbs, Offset offsetRel, string indent, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            if (type is IMC7plusString stringType)
            {
                DumpString(indent, name, offsetAbs, offsetRel, stringType, initialValues, writer);
            }
            else
            {
                DumpSimple(indent, name, offsetAbs, offsetRel, type, initialValues, writer);
            }

            switch (type)
            {
                case IMC7plusStruct @struct:
                    DumpStruct(@struct, offsetAbs, indent + "    ", initialValues, writer);
                    break;

                case IMC7plusArray array:
                    DumpArray(array, offsetAbs, indent + "    ", initialValues, writer);
                    break;

                case IMC7plusString @string:
                    DumpStringValueType(@string, offsetAbs, indent + "    ", initialValues, writer);
                    break;
            }
        }

        /// <summary>
        /// Dumps all simple values types.
        /// </summary>
        private static void DumpSimple(string indent, string name, Offset offsetAbs, Offset offsetRel, IMC7plusType type, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            // Only a chunk starting exactly at this bit is used. A missing chunk yields a default
            // tuple with a null array, which the is { } test filters out. Types that are not
            // immediate-codable show no value.
            static string? GetInitialValueAsString(IMC7plusType type, ulong offsetAbs, IEnumerable<(Offset offset, byte[] value)> initialValues)
            {
                var value = initialValues.FirstOrDefault(i => i.offset.OffsetBits == offsetAbs).value;
                return value is { } && type.IsImmediateCodable
                    ? $" = {Immediate.Create(type, value).Value}"
                    : null;
            }

            string initialValue = GetInitialValueAsString(type, offsetAbs.OffsetBits, initialValues) ?? string.Empty;
            DumpDetail(indent, name, offsetAbs, offsetRel, type, initialValue, writer);
        }

        /// <summary>
        /// Collects every initial-value chunk inside the string's bit range. The first two chunks,
        /// the MaxLength and Length header, are skipped, and the remaining chunks are decoded as
        /// characters.
        /// </summary>
        private static void DumpString(string indent, string name, Offset offsetAbs, Offset offsetRel, IMC7plusString stringType, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            (Offset offset, byte[] value)[] initialBytes =
                initialValues.Where(i => i.offset.OffsetBits >= offsetAbs.OffsetBits && i.offset.OffsetBits < offsetAbs.OffsetBits + stringType.BitSize)
                    .ToArray();
            var initialValue = new StringBuilder();
            if (initialBytes.Any())
            {
                // Index 0 and 1 are the header chunks, matching the [0] MaxLength and [1] Length
                // lines printed by DumpStringValueType.
                for (int ctr = 2; ctr < initialBytes.Length; ctr++)
                {
                    string s = stringType.IsWideString
                        ? Encoding.Unicode.GetString(initialBytes[ctr].value)
                        : Encoding.ASCII.GetString(initialBytes[ctr].value);
                    initialValue.Append(s);
                }
            }

            // Wide strings are shown in double quotes, other strings in single quotes.
            var quoteSymbol = stringType.IsWideString ? "\"" : "'";
            var stringValue = $" = {quoteSymbol}{initialValue}{quoteSymbol}";
            DumpDetail(indent, name, offsetAbs, offsetRel, stringType, stringValue, writer);
        }

        /// <summary>
        /// A member without a relative bit offset is placed at 0, at the struct's own base.
        /// </summary>
        private static void DumpStruct(IMC7plusStruct @struct, in Offset baseOffset, string indent, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            foreach (var m in @struct.Members)
            {
                var relativeOffset = new Offset(m.RelativeBitOffset.GetValueOrDefault());
                var absOffset = new Offset(baseOffset.OffsetBits + relativeOffset.OffsetBits);
                DumpType(m.Name, m.Type, absOffset, relativeOffset, indent, initialValues, writer);
            }
        }

        /// <summary>
        /// Element i lies at i times the padded element size, so with a 16-bit padded element [3]
        /// starts 48 bits past the base.
        /// </summary>
        private static void DumpArray(IMC7plusArray array, in Offset baseOffset, string indent, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            for (int i = 0; i < array.CountOfElements; i++)
            {
                var relativeOffset = new Offset((uint)(i * (int)array.PaddedBitSizeOfElementType));
                var absOffset = new Offset(baseOffset.OffsetBits + relativeOffset.OffsetBits);
                DumpType($"[{i}]", array.ElementType, absOffset, relativeOffset, indent, initialValues, writer);
            }
        }

        /// <summary>
        /// Prints the string's internal layout only when there are initial bytes. Without them,
        /// nothing is printed below the string line.
        /// </summary>
        private static void DumpStringValueType(IMC7plusString @string, Offset baseOffset, string indent, IEnumerable<(Offset offset, byte[]) > initialValues, TextWriter writer)
        {
            (Offset offset, byte[] value)[] initialBytes =
                initialValues.Where(i => i.offset.OffsetBits >= baseOffset.OffsetBits && i.offset.OffsetBits < baseOffset.OffsetBits + @string.BitSize)
                    .ToArray();
            if (!initialBytes.Any())
            {
                return;
            }

            // Header fields are shown as Word (16 bits) for wide strings and Byte (8 bits)
            // otherwise.
            MC7plusType uintType = @string.IsWideString
                ? new MC7plusType(PlusType.Word, 16U)
                : new MC7plusType(PlusType.Byte, 8U);
            {
                var offset = new Offset(0ul);
                DumpDetail(indent, "[0] MaxLength", baseOffset, offset, uintType, $"#{@string.MaxLength}", writer);
            }
            IMC7plusType charType = @string.CharType;
            {
                // Length sits one character width after MaxLength, for example at bit 8 for 8-bit
                // characters.
                var offset = new Offset(charType.BitSize);
                var absOffset = new Offset(baseOffset.OffsetBits + offset.OffsetBits);
                // Length is the chunk count minus the two header chunks, so 5 chunks print #3.
                DumpDetail(indent, "[1] Length", absOffset, offset, uintType, $"#{initialBytes.Length - 2}", writer);
            }

            for (int i = 2; i < initialBytes.Length; i++)
            {
                // Character chunk i is placed at i character widths, so with 8-bit characters [2]
                // starts at bit 16.
                var offset = new Offset((uint)(i * (int)charType.BitSize));
                var absOffset = new Offset(baseOffset.OffsetBits + offset.OffsetBits);
                // Wide characters are read as a 16-bit value from each chunk. Narrow ones use the
                // chunk's first byte, or 0 when the chunk is empty.
                var value = @string.IsWideString
                    ? BitConverter.ToUInt16(initialBytes[i].value, 0).ToString()
                    : initialBytes[i].value.FirstOrDefault().ToString();
                DumpDetail(indent, $"[{i}]", absOffset, offset, charType, $"#{value}", writer);
            }
        }

        /// <summary>
        /// One line per entry: the absolute and then the relative offset, each as byte.bit and
        /// total bits, followed by name, type name and any initial-value suffix.
        /// </summary>
        private static void DumpDetail(string indent, string name, Offset offsetAbs, Offset offsetRel, IMC7plusType type, string initialValue, TextWriter writer)
        {
            writer.WriteLine("{0}[{1}.{2} ({3})]/[{4}.{5} ({6})]: {7} : {8}{9}", indent, offsetAbs.Bytes, offsetAbs.Bits, offsetAbs.OffsetBits, offsetRel.Bytes, offsetRel.Bits, offsetRel.OffsetBits, name, type.Name.ToString(), initialValue);
        }

        /// <summary>
        /// Returns null for an unknown name. SetInitializer by name turns that null into an
        /// exception.
        /// </summary>
        public Pointer GetAllocation(FullyQualifiedName name)
        {
            var found = this.Allocations.TryGetValue(name, out var pointer);
            return found ? pointer : null;
        }

        /// <summary>
        /// The interface call goes to the public explicit-offset overload, so it gets the same type
        /// mapping and no offset alignment.
        /// </summary>
        Pointer IMemory.Allocate(string name, IMC7plusType type, in Offset offset, IMemoryInitializer initializer)
        {
            return this.Allocate(name, type, offset, initializer);
        }

        /// <summary>
        /// Called from AllocateInternal, so it guards both Allocate overloads once the signature is
        /// cached.
        /// </summary>
        private void CheckImmutable()
        {
            if (this.Signature.HasValue)
            {
                throw new InvalidOperationException("VolatileMemory is immutable as the signature was already calculated.");
            }
        }
    }
}
