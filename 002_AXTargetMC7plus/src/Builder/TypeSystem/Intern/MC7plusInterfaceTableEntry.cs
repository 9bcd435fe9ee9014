/*
 * Declares the element type of an interface table through the type system's structured type
 * builder. It has a 32-bit descriptor offset at bit 0, a 32-bit type id at bit 32 and a descriptor
 * reference at bit 64, placed by "offset" attributes and given no member initializers. The
 * accessors fetch each member by name.
 */
using AX.Target.Builder.Itf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    internal class MC7plusInterfaceTableEntry: PredeclaredStruct
    {
        [NotNull]
        public static MC7plusInterfaceTableEntry Declare([NotNull] IMC7plusTypeSystem typeSystem)
        {
            var builder = typeSystem.CreateStructuredTypeBuilder(new FullyQualifiedName("$InterfaceTableEntry"));
            // Each attribute names the member it applies to, and each one follows the AddMember
            // call that creates that member.
            builder
                .AddMember("$offset", typeSystem.UInt32, null)
                .AddMemberAttribute(new Attribute("offset", "0"), "$offset")
                .AddMember("$type_id", typeSystem.UInt32, null)
                .AddMemberAttribute(new Attribute("offset", "32"), "$type_id")
                .AddMember("$itf_desc", typeSystem.PersBytePtr, null)
                .AddMemberAttribute(new Attribute("offset", "64"), "$itf_desc");

            return new MC7plusInterfaceTableEntry((MC7plusStruct)builder.Build());
        }

        private MC7plusInterfaceTableEntry([NotNull] MC7plusStruct impl) : base(impl)
        {
        }

        [NotNull]
        public IMC7plusTypeMember DescriptorOffset => ((IMC7plusStruct)this).GetMember("$offset");

        [NotNull]
        public IMC7plusTypeMember TypeInfo => ((IMC7plusStruct)this).GetMember("$type_id");

        [NotNull]
        public IMC7plusTypeMember DescriptorInstance => ((IMC7plusStruct)this).GetMember("$itf_desc");
    }
}
