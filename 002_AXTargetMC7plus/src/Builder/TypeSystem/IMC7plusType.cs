/*
 * Properties every MC7plus type exposes: classification flags, PlusType codes in plain, unordered,
 * ordered and additive forms, bit size, location, a default initializer and a debug-info
 * reference.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusType : IType {
        bool IsImmediateCodable { get; }

        PlusType PlusType { get; }

        bool IsAnyBit { get; }

        bool IsAnyReal { get; }

        bool IsAnyInt { get; }
        bool IsAnyChar { get; }

        bool IsComplex { get; }

        PlusType UnorderedPlusType { get; }

        PlusType OrderedPlusType { get; }
        uint BitSize { get; }
        Location Location { get; }

        [NotNull]
        IMemoryInitializer DefaultInitializer { get; }

        /// <summary>
        /// The only settable member here, so debug info can attach a reference to a type that
        /// already exists.
        /// </summary>
        DebugInfoRef TypeDebugInfoRef { get; set; }

        PlusType AdditivePlusType { get; }
    }
}
