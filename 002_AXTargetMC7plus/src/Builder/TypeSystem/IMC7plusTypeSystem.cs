/*
 * Type registry for the MC7plus target: fixed scalar types, a few special helper types,
 * registration and lookup by qualified name, builders for structs and aliases, and an enumeration
 * of class types.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusTypeSystem : ITypeSystem {
        /// <summary>
        /// The scalar types from Bool through WChar carry no NotNull annotation, unlike BBool and
        /// the types after it.
        /// </summary>
        IMC7plusType Bool { get; }
        IMC7plusType Int8 { get; }
        IMC7plusType Int16 { get; }
        IMC7plusType Int32 { get; }
        IMC7plusType Int64 { get; }
        IMC7plusType UInt8 { get; }
        IMC7plusType UInt16 { get; }
        IMC7plusType UInt32 { get; }
        IMC7plusType UInt64 { get; }
        IMC7plusType Float { get; }
        IMC7plusType Double { get; }
        IMC7plusType Byte8 { get; }
        IMC7plusType Byte16 { get; }
        IMC7plusType Byte32 { get; }
        IMC7plusType Byte64 { get; }
        IMC7plusType Char { get; }
        IMC7plusType WChar { get; }

        [NotNull]
        IMC7plusType BBool { get; }

        [NotNull]
        MC7plusInterfaceTableEntry InterfaceTableEntryType { get; }

        [NotNull]
        IMC7plusType BytePtr { get; }

        [NotNull]
        MC7plusPersRefType PersBytePtr { get; }

        /// <summary>
        /// Takes a PlusType character code and returns a string type that holds one character of
        /// that kind.
        /// </summary>
        [NotNull]
        IMC7plusString GetOneCharString(Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType charType);

        void AddType([NotNull] IMC7plusType type);

        IMC7plusType GetType(in FullyQualifiedName name);

        IMC7plusStructTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name);

        /// <summary>
        /// Needs a non-null base type; GetType and the two Create methods carry no annotation on
        /// their results.
        /// </summary>
        IMC7plusType CreateAliasType(in FullyQualifiedName name, [NotNull] IMC7plusType baseType);

        [NotNull, ItemNotNull]
        IEnumerable<IMC7plusStruct> GetClassTypes();
    }
}
