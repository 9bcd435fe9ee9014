using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library {
    /// <summary>
    /// The overload resolver maps a qualified name to an int id; the result holds the output
    /// name and the language level the code uses.
    /// </summary>
    internal interface IFunctionWriter {
        (string OutputName, int UsedLanguageLevel) Write([NotNull] IMC7plusFunction function, [NotNull] Func<FullyQualifiedName, int> overloadResolver);
    }
}
