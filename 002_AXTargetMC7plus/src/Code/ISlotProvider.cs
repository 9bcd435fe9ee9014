/*
 * Creates native slots from a scope, location, type and bit size, with an optional number.
 */
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code.Access;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Code {
    internal interface ISlotProvider {
        /// <summary>
        /// The number defaults to null when the caller passes none.
        /// </summary>
        [NotNull]
        NativeSlot CreateNativeSlot(Scope scope, Location location, [NotNull] IMC7plusType type, uint bitSize, uint? number = null);
    }
}
