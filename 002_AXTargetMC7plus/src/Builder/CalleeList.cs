/*
 * Keeps a block's callee entries in two lists and holds one entry per linker symbol in each list.
 * Intern entries are addressed by their position, and extern entries by indices from
 * StartIndexExternEntries upward. Every add goes through GetOrAddDependency, which returns the
 * held entry or appends a new one with the next free index. GetAt and RemoveEntries map an index
 * back to a list position through GetEntryIndex. Enumeration yields intern entries before extern
 * ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder
{
    internal class CalleeList : ICalleeList
    {
        /// <summary>
        /// Indices at or above this value, 2147483647 as a uint, name extern entries. Lower indices
        /// are positions in the intern list.
        /// </summary>
        public const uint StartIndexExternEntries = int.MaxValue;

        [NotNull]
        List<CalleeListEntry> InternEntries { get; }

        [NotNull]
        List<CalleeListEntry> ExternEntries { get; }

        public CalleeList()
        {
            InternEntries = new();
            ExternEntries = new();
        }

        /// <summary>
        /// Takes the given lists as they are, without copying, so adds and removals here also
        /// change the caller's lists.
        /// </summary>
        public CalleeList([NotNull] List<CalleeListEntry> intern, [NotNull] List<CalleeListEntry> @extern)
        {
            InternEntries = intern;
            ExternEntries = @extern;
        }

        public CalleeListEntry GetOrAddFunction(IMC7plusFunction function)
        {
            return GetOrAddInternSymbol(function.Symbol, function.BlockType, function.Signature);
        }

        public CalleeListEntry GetOrAddInternSymbol(LinkerSymbol internSymbol, BlockType blockType, byte[] signature)
        {
            return GetOrAddDependency(
                internSymbol,
                createFunc: index => CalleeListEntry.NewIntern(internSymbol, blockType, index, signature),
                InternEntries
            );
        }

        /// <summary>
        /// Example: if extern indices 2147483647 and 2147483649 are held after a removal, Count is
        /// 2. The candidates are then 2147483648, 2147483650 and 2147483649, so the new entry gets
        /// 2147483650. On an empty list it gets 2147483647.
        /// </summary>
        public CalleeListEntry GetOrAddExternSymbol(LinkerSymbol externSymbol)
        {
            // Removal leaves gaps in the extern indices, so a new one is taken past the highest held.
            return GetOrAddDependency(externSymbol,
                createFunc: index => CalleeListEntry.NewExtern(externSymbol,
                    ExternEntries.Select(e => e.Index + 1).Append(index + StartIndexExternEntries).Max()),
                ExternEntries
            );
        }

        /// <summary>
        /// Re-indexes an entry from another list into this list's intern entries and keeps its
        /// block type, signature and allocated number. The result is always stored as intern. If
        /// the symbol is already held, the held entry is returned instead.
        /// </summary>
        public CalleeListEntry AddForeign(CalleeListEntry entry)
        {
            return GetOrAddDependency(entry.LinkerSymbol,
                createFunc: index => CalleeListEntry.NewIntern(entry.LinkerSymbol, entry.BlockType, index,
                    entry.Signature, entry.AllocatedNumber
                ),
                InternEntries
            );
        }


        /// <summary>
        /// Removing an intern entry shifts later positions, so the indices are removed from the
        /// highest down, each still naming the entry it named before any removal.
        /// </summary>
        public void RemoveEntries(IEnumerable<uint> calleeListEntryIndices)
        {
            // Duplicate indices are not merged. An intern index given twice removes two entries,
            // and an extern index given twice throws on its second lookup.
            var entryIndices = calleeListEntryIndices.OrderByDescending(index => index).ToList();
            entryIndices.ForEach(index =>
            {
                var (i, e) = GetEntryIndex(index);
                e.RemoveAt(i);
            });
        }

        public CalleeListEntry GetAt(uint index)
        {
            var (entryIndex, list) = GetEntryIndex(index);
            return list[entryIndex];
        }

        public int Count => InternEntries.Count + ExternEntries.Count;

        int GetCollectionIndexOfExternEntry(uint entryIndex)
        {
            return ExternEntries.FindIndex(e => e.Index == entryIndex);
        }

        static CalleeListEntry GetOrAddDependency(LinkerSymbol symbol, [NotNull] Func<uint, CalleeListEntry> createFunc,
            [NotNull] List<CalleeListEntry> collection
        )
        {
            // Matches on LinkerSymbol only. A later request for a known symbol with a different
            // block type or signature still returns the first entry.
            var foundIndex = collection.FindIndex(e => e.LinkerSymbol.Equals(symbol));
            if (foundIndex > -1)
            {
                return collection[foundIndex];
            }

            var newIndex = collection.Count;
            var newEntry = createFunc((uint) newIndex);
            collection.Insert(newIndex, newEntry);
            return newEntry;
        }

        public IEnumerator<CalleeListEntry> GetEnumerator()
        {
            return InternEntries.Concat(ExternEntries).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return InternEntries.Concat(ExternEntries).GetEnumerator();
        }

        (int index, List<CalleeListEntry> entries) GetEntryIndex(uint index)
        {
            // Intern indices are used directly as positions. An index past the end fails in the
            // List indexer rather than with this method's own message.
            if (index >= StartIndexExternEntries)
            {
                var i = GetCollectionIndexOfExternEntry(index);
                if (i < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), $"No entry at index {index}");
                }
                return (i, ExternEntries);
            }

            return ((int) index, InternEntries);
        }
    }
}
