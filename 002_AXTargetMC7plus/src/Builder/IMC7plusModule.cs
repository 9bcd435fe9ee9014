/*
 * A compiled module as the MC7plus target sees it: functions, a definitions table, descriptor
 * memory, retain and volatile global memory, and lookup of global values by name.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder {
    internal interface IMC7plusModule : IModule, IFinishable {
        [NotNull, ItemNotNull]
        IEnumerable<IMC7plusFunction> Functions { get; }
        [NotNull]
        IDefinitionsTable DefinitionsTable { get; }
        [NotNull]
        IDescriptorMemory DescriptorMemory { get; }
        [NotNull]
        IMemory GlobalRetainMemory { get; }
        [NotNull]
        IMemory GlobalVolatileMemory { get; }
        /// <summary>
        /// Declared non-null, so callers get no null for an unknown name.
        /// </summary>
        [NotNull]
        Pointer GetGlobalValue(FullyQualifiedName name);
    }
}
