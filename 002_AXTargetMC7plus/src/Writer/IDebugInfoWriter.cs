/*
 * Turns a whole module into DebugSymbols, declared never null.
 */
using AX.Simatic.Loadable.Format;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer {
    internal interface IDebugInfoWriter {
        [NotNull]
        DebugSymbols WriteDebugInfo([NotNull] IMC7plusModule module);
    }
}
