/*
 * Binds a linker symbol to the pointer of the allocation it names, exposed as a definition. The
 * string form reads "symbol = pointer".
 */
using System.Diagnostics.CodeAnalysis;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory
{
    internal class LinkableAllocation : IDefinition
    {
        public LinkableAllocation(in LinkerSymbol symbol, [NotNull] Pointer allocation)
        {
            Symbol = symbol;
            Allocation = allocation;
        }

        public LinkerSymbol Symbol { get; }

        [NotNull]
        public Pointer Allocation { get; }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"{Symbol} = {Allocation}";
        }
    }
}
