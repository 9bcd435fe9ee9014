/*
 * Produces a struct's initial bytes from an optional base-type initializer and a list of named
 * member initializers. Base bytes go at the struct's own offset, then each member's bytes at the
 * struct offset plus that member's relative bit offset, looked up by name.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory.Initializer
{
    internal class StructInitializer : IMemoryInitializer
    {
        [NotNull]
        private IMC7plusStruct Struct { get; }

        [CanBeNull]
        private IMemoryInitializer BaseInitializer { get; }

        [NotNull]
        private IReadOnlyList<(string Member, IMemoryInitializer Initializer)> MemberInitializers { get; }

        public StructInitializer([NotNull] IMC7plusStruct @struct, [CanBeNull] IMemoryInitializer baseInitializer, [NotNull] IReadOnlyList<(string Member, IMemoryInitializer Initializer)> memberInitializers)
        {
            Struct = @struct;
            BaseInitializer = baseInitializer;
            MemberInitializers = memberInitializers;
        }

        public IEnumerable<IMemoryInitializer> GetContainedInitializers()
        {
            // The base initializer, when set, comes first, followed by the member initializers in
            // list order.
            return (BaseInitializer != null ? Enumerable.Repeat(BaseInitializer, 1) : Enumerable.Empty<IMemoryInitializer>()).Concat(MemberInitializers.Select(i => i.Initializer));
        }

        public IReadOnlyCollection<(Offset offset, byte[] initialBytes)> GetInitialBytes(in Offset baseOffset)
        {
            // Nothing to emit without members and without a base type; BaseInitializer is only
            // consulted when the struct has a base type.
            if (MemberInitializers.Count == 0 && Struct.BaseType == null)
            {
                return System.Array.Empty<(Offset, byte[])>();
            }

            var result = new List<(Offset, byte[])>();
            if (Struct.BaseType != null)
            {
                // Without an explicit base initializer the base type's default initializer fills
                // the inherited part.
                var baseInitializer = BaseInitializer ?? Struct.BaseType.DefaultInitializer;
                result.AddRange(baseInitializer.GetInitialBytes(baseOffset));
            }
            
            foreach (var (member, initializer) in MemberInitializers)
            {
                IMC7plusTypeMember typeMember = Struct.GetMember(member);
                if (typeMember == null)
                {
                    throw new BuilderException($"Unknown member name '{member}' in struct initializer for '{Struct.Name}'");
                }
                
                // A member at relative offset 16 in a struct placed at bit 64 is initialized at
                // bit 80; pieces follow list order, not offset order.
                var nextOffset = new Offset(baseOffset.OffsetBits + typeMember.RelativeBitOffset.Value);
                result.AddRange(initializer.GetInitialBytes(nextOffset));
            }

            return result;
        }
    }
}
