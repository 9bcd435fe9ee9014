using System.Collections.Generic;
using JetBrains.Annotations;

namespace AX.Target.MC7plus
{
    /// <summary>
    /// This definition table will request at the symbol table in order to resolve the information behind the linker symbol.
    /// </summary>
    internal interface IDefinitionsTable
    {
        /// <summary>
        /// Definitions are later found by their linker symbol through GetDefinition, which returns
        /// null when none is known.
        /// </summary>
        void AddDefinitions([NotNull] IEnumerable<Builder.IDefinition> definitions);
        void AddDefinition([NotNull] Builder.IDefinition definition);
        [CanBeNull] Builder.IDefinition GetDefinition(in Builder.LinkerSymbol linkerSymbol);

        [NotNull, ItemNotNull]
        IEnumerable<T> GetDefinitionsOfType<T>() where T : Builder.IDefinition;
    }
}
