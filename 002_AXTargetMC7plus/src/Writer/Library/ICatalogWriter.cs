/*
 * Writes a catalog from a dictionary that maps linker symbols to strings.
 */
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace AX.Target.MC7plus.Writer.Library {
    internal interface ICatalogWriter {
        void Write([NotNull] IDictionary<LinkerSymbol, string> entries);
    }
}
