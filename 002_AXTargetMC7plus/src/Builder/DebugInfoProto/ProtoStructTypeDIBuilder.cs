/*
 * Builds the debug description of one struct as a DICompositeType. The constructor reserves an id
 * from the debug context and stores it on Struct.TypeDebugInfoRef, so that id exists before Build
 * runs. AddMemberDI records member names and locations in call order. Build looks up each recorded
 * member on the struct and converts it. It then adds the finished composite to the context's
 * container. Member types and the base type are read through their TypeDebugInfoRef when Build
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    internal class ProtoStructTypeDIBuilder : IStructDIBuilder
    {
        [NotNull] protected ProtoDebugContext DebugContext { get; }
        [NotNull] protected DINamespace Scope { get; }
        [NotNull] protected IMC7plusStruct Struct { get; }
        [NotNull] protected DebugLocation DebugLocation { get; }
        [CanBeNull] protected DICompositeType StructDI { get; private set; }
        [NotNull] protected List<(string Name, DebugLocation Location)> Members { get; } = new List<(string Name, DebugLocation Location)>();

        public ProtoStructTypeDIBuilder([NotNull] ProtoDebugContext debugContext, [NotNull] DINamespace scope, [NotNull] IMC7plusStruct @struct, [NotNull] DebugLocation debugLocation)
        {
            DebugContext = debugContext;
            Scope = scope;
            Struct = @struct;
            DebugLocation = debugLocation;
            // The reserved id is written onto the struct here and read back in Build as the
            // composite's Id, so both places use the same reference.
            Struct.TypeDebugInfoRef = debugContext.GetNextId().FromProto();
        }

        public void AddMemberDI(string name, DebugLocation location)
        {
            if (name is null) throw new ArgumentNullException(nameof(name));
            if (location is null) throw new ArgumentNullException(nameof(location));

            Members.Add((name, location));
        }

        public virtual void Build()
        {
            // Members keep the order of the AddMemberDI calls, not the struct's declaration order.
            var members = new List<DICompositeType.Types.DIMember>(Members.Count);

            foreach (var (name, loc) in Members)
            {
                var member = Struct.GetMember(name);
                members.Add(CreateMemberDI(member, loc));
            }

            // A struct whose local name is "$Type" takes its last qualifier as its name. For
            // example, a name with qualifiers ending in "Point" and local name "$Type" is emitted
            // as "Point".
            var structName = Struct.Name.LocalName == "$Type" 
                ? Struct.Name.Qualifiers.Last() 
                : Struct.Name.LocalName;
            var resultDI = new DICompositeType
            {
                Id = Struct.TypeDebugInfoRef.ToProto(),
                Name = structName,
                BitSize = Struct.BitSize,
                BaseType = Struct.BaseType?.TypeDebugInfoRef.ToProto(),
                Members = { members },
                Scope = Scope.Id,
                Location = DebugContext.CreateSourceLocation(DebugLocation),
            };

            // The composite is kept in StructDI, the only place it is set, so derived builders can
            // reach it after Build.
            StructDI = resultDI;
            DebugContext.Container.CompositeTypes.Add(resultDI);
        }

        DICompositeType.Types.DIMember CreateMemberDI([NotNull] IMC7plusTypeMember member, [NotNull] DebugLocation location)
        {
            var flag = DIFlag.None;

            // "$base" is tested before the general "$" prefix because it also starts with "$". So
            // "$base" gets Base, "$tmp" gets Private and "x" gets None.
            if (member.Name.Equals("$base"))
                flag = DIFlag.Base;
            else if (member.Name.StartsWith("$"))
                flag = DIFlag.Private;

            return new DICompositeType.Types.DIMember
            {
                Name = member.Name,
                Type = member.Type.TypeDebugInfoRef.ToProto(),
                RelBitOffset = member.RelativeBitOffset.Value,
                Flag = flag,
                Location = DebugContext.CreateSourceLocation(location),
            };
        }
    }
}
