using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library {
    /// <summary>
    /// The overload resolver maps a qualified name to an int id; the returned uid links the
    /// function to its debug info.
    /// </summary>
    internal interface IFunctionWriter {
        (string outputName, int debugInfoUid) Write([NotNull] IMC7plusFunction function, [NotNull] Func<FullyQualifiedName, int> overloadResolver);
    }
}
