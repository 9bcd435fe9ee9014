/*
 * Turns a function, a block number and an output name into a CodeBlock, together with the language
 * level it used.
 */
using AX.Simatic.Loadable.Format;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Loadable {
    internal interface ICodeBlockWriter {
        (CodeBlock CodeBlock, int UsedLanguageLevel) Write([NotNull] IMC7plusFunction function, uint number, [NotNull] string outputName);
    }
}
