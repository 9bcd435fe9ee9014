/*
 * Writes resolved functions into the given vtable's VirtualFunctions, using each function's offset
 * as the index.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    internal sealed class VTableResolver : IVirtualFunctionResolver
    {
        [NotNull]
        private VTableType VTable { get; }

        public VTableResolver([NotNull] VTableType vTable)
        {
            VTable = vTable;
        }

        public void ResolveVirtualFunctions(IEnumerable<(int virtualFunctionOffset, IFunction function)> functions)
        {
            foreach (var (offset, function) in functions)
            {
                // A function that is not an IMC7plusFunction makes the cast throw
                // InvalidCastException, and a repeated offset overwrites the earlier entry.
                VTable.VirtualFunctions[offset] = (IMC7plusFunction) function;
            }
        }
    }
}
