using AX.Target.Builder.Itf;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace AX.Target.MC7plus.Memory.Initializer {
    /// <summary>
    /// Parallel to IInitializer wich is base of all initializers of Symbols (Constants, Variables, Globals, ...)
    /// but is used for initialization of MemoryAreas (IMemoryMemberSelector instances)
    /// </summary>
    internal interface IMemoryInitializer : IInitializer {
        /// <summary>
        /// Lists the nested initializers, for example the element initializers of an array.
        /// </summary>
        [NotNull, ItemNotNull]
        IEnumerable<IMemoryInitializer> GetContainedInitializers();
        /// <summary>
        /// Returned offsets are absolute: baseOffset is added to each relative position.
        /// </summary>
        [NotNull]
        IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset);
    }
}
