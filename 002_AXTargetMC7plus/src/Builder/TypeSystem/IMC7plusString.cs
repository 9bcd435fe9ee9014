/*
 * String types with a maximum length, a character type and a wide-string flag.
 */
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusString : IMC7plusType {
        uint MaxLength { get; }
        [NotNull]
        IMC7plusType CharType { get; }
        bool IsWideString { get; }
    }
}
