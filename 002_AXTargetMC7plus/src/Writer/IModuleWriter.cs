/*
 * Writes a whole module and returns nothing, so its output is a side effect.
 */
using JetBrains.Annotations;
using AX.Target.MC7plus.Builder;

namespace AX.Target.MC7plus.Writer {
    internal interface IModuleWriter {
        void Write([NotNull] IMC7plusModule module);
    }
}
