using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
    /// <summary>
    /// The numbers are fixed explicitly, so the values stay stable if members are reordered.
    /// </summary>
    internal enum BlockType
    {
        /// <summary>
        /// Undefined block
        /// </summary>
        Undef = 0,
        /// <summary>
        /// Function
        /// </summary>
        FC = 1,
        /// <summary>
        /// Organization Block
        /// </summary>
        OB = 2,
        /// <summary>
        /// Data block
        /// </summary>
        DB = 3,
        /// <summary>
        /// System Function
        /// </summary>
        SFC = 4,
        /// <summary>
        /// System Function Block
        /// </summary>
        SFB = 5
    }

    internal interface ICalleeList: System.Collections.Generic.IEnumerable<CalleeListEntry>
    {
        CalleeListEntry GetOrAddFunction([NotNull] IMC7plusFunction function);
        /// <summary>
        /// Intern symbols carry their own block type and signature, since no function object
        /// supplies them.
        /// </summary>
        CalleeListEntry GetOrAddInternSymbol(LinkerSymbol internSymbol, BlockType blockType, byte[] signature);
        CalleeListEntry GetOrAddExternSymbol(LinkerSymbol externSymbol);
        CalleeListEntry AddForeign(CalleeListEntry entry);
        /// <summary>
        /// Entries are removed by their index in the list.
        /// </summary>
        void RemoveEntries([NotNull] System.Collections.Generic.IEnumerable<uint> calleeListEntryIndices);
        CalleeListEntry GetAt(uint index);

        int Count { get; }
    }
}
