/*
 * Collects enum member names and values, then writes one enum record when Build is called. The
 * enum type must be an MC7plusAliasType. Its aliased type's current reference becomes the record's
 * base type, so the aliased type should already be registered. Build stores the new record id back
 * into the enum type, so later records can refer to the enum.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Simatic.DebugInfo.Format;
using JetBrains.Annotations;
using System;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    internal class ProtoEnumDIBuilder : IEnumDIBuilder {
        [NotNull]
        private ProtoDebugContext DebugContext { get; }

        [NotNull]
        private ProtoDebugScope DebugScope { get; }

        [NotNull]
        private DebugLocation DebugLocation { get; }

        [NotNull]
        private DINamespace ParentScope { get; }

        [NotNull]
        private MC7plusAliasType EnumType { get; }

        /// <summary>
        /// Values keep their insertion order, and duplicate names or values are not checked.
        /// </summary>
        private IList<(string, long)> EnumValues { get; } = new List<(string, long)>();

        public ProtoEnumDIBuilder(
            [NotNull] IMC7plusType enumType,
            [NotNull] ProtoDebugContext debugContext,
            [NotNull] DINamespace parentScope,
            [NotNull] DebugLocation debugLocation,
            ProtoDebugScope debugScope) {
            DebugContext = debugContext;
            EnumType = (MC7plusAliasType) enumType;
            ParentScope = parentScope;
            DebugLocation = debugLocation;
            DebugScope = debugScope;
        }

        /// <summary>
        /// The per-value location is only null-checked; it is not stored or written to the record.
        /// </summary>
        public void AddValue(string name, long value, DebugLocation location) {
            if (name == null) {
                throw new System.ArgumentNullException(nameof(name));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            EnumValues.Add((name, value)); // Required for when the base type was created just now so we can add the values to it below as it takes an array...
        }

        /// <summary>
        /// Each call adds a new record with a new id and repoints the enum type at it. Values added
        /// after one call appear only in the next call's record.
        /// </summary>
        public void Build() {
            DIEnumType diEnumType = new DIEnumType {
                Id = DebugContext.GetNextId(),
                Name = EnumType.Name.LocalName,
                BitSize = EnumType.BitSize,
                Scope = ParentScope.Id,
                Values = { EnumValues.Select(e => new DIEnumType.Types.DIEnumValue {
                    Name = e.Item1,
                    Value = e.Item2,
                }) },
                Location = DebugContext.CreateSourceLocation(DebugLocation),
                BaseType = EnumType.AliasedType.TypeDebugInfoRef.ToProto()
            };
            EnumType.TypeDebugInfoRef = diEnumType.Id.FromProto();

            DebugContext.Container.EnumTypes.Add(diEnumType);
        }
    }
}
