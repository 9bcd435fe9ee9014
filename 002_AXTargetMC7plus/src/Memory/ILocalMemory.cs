/*
 * Local memory that extends IMemory with unnamed allocation, lookup by name that may return null,
 * and spilling of a native slot into a Pointer.
 */
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory {
    internal interface ILocalMemory : IMemory {
        /// <summary>
        /// The initializer is optional and may be null.
        /// </summary>
        [NotNull]
        Pointer Allocate([NotNull] IMC7plusType type, [CanBeNull] IMemoryInitializer initializer = null);

        [CanBeNull]
        Pointer GetValue([NotNull] string name);

        [NotNull]
        Pointer SpillVirtual([NotNull] NativeSlot native);
    }
}
