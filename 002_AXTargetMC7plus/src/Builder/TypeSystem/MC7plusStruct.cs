/*
 * Models a structured (STRUCT) type whose member list and padded bit size are filled in later
 * through SetBody, after construction with only a name. Until SetBody runs, Members is empty and
 * BitSize is zero. Member and interface lookups walk the BaseType chain from this type upward.
 * GetOffsetToInterfaceDescriptorInstance first climbs to the instance's implementing type. It then
 * uses GetOffsetToInterfaceDescriptor to find the first field of the interface type in that type
 * or its bases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
	[DebuggerDisplay("{Name}")]
	internal class MC7plusStruct : IMC7plusStruct
	{
		/// <summary>
		/// Starts as an empty array so name and interface lookups made before SetBody return null
		/// rather than throwing.
		/// </summary>
		public IReadOnlyList<IMC7plusTypeMember> Members { get; private set; } = Array.Empty<IMC7plusTypeMember>();

		public MC7plusStruct(in FullyQualifiedName name)
		{
			Name = name;
		}

		public FullyQualifiedName Name { get; }
		IInitializer IType.DefaultInitializer => DefaultInitializer;
		public DebugInfoProto.DebugInfoRef TypeDebugInfoRef { get; set; }
		public PlusType AdditivePlusType => default(PlusType);

		public IMemoryInitializer DefaultInitializer { get; set; }
		public IMC7plusStruct BaseType { get; set; }

		public IList<InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; set; }

		public bool IsImmediateCodable => false;
		public PlusType PlusType => PlusType.STRUCT;
		public bool IsAnyBit => false;
		public bool IsAnyReal => false;
		public bool IsAnyInt => false;
		public bool IsAnyChar => false;
		public bool IsComplex => true;
		public PlusType UnorderedPlusType => default(PlusType);
		public PlusType OrderedPlusType => default(PlusType);

		public IMC7plusTypeMember GetMember(string name)
		{
			return Members.FirstOrDefault(m => m.Name == name);
		}

		public (IMC7plusTypeMember member, IMC7plusStruct declaringType) GetMemberRecursive(string name)
		{
			IMC7plusStruct declaringType = this;
			var member = declaringType.GetMember(name);
			// Stops at the first type that declares the name; if none does, both tuple parts come
			// back null. For a name declared only in the base's base, the loop runs twice and
			// returns that grandparent.
			while (member == null && declaringType != null)
			{
				declaringType = declaringType.BaseType;
				member = declaringType?.GetMember(name);
			}

			return (member, declaringType);
		}

		public Pointer ClassDescriptorInstance { get; set; }

		public MC7plusClassDescriptor ClassDescriptor { get; set; }
		public IVTableHolder VTableHolder => ClassDescriptor;

		public InterfaceDescriptorInstance GetInterfaceDescriptorInstance(MC7plusInterfaceDescriptor descriptor, IMC7plusStruct implementingType)
		{
			if (InterfaceDescriptorInstances == null)
			{
				return null;
			}

			// An instance matching both the descriptor and the implementing type by reference
			// wins. Otherwise the first instance whose descriptor derives from the requested one
			// is taken, whatever its implementing type.
			var interfaceDescriptorInstance = InterfaceDescriptorInstances.FirstOrDefault(i => ReferenceEquals(i.Descriptor, descriptor) && ReferenceEquals(i.ImplementingType, implementingType));
			if (interfaceDescriptorInstance == null)
			{
				interfaceDescriptorInstance = InterfaceDescriptorInstances.FirstOrDefault(i => i.Descriptor.IsDerivedFrom(descriptor));
			}

			return interfaceDescriptorInstance;
		}

		public IMC7plusTypeMember GetOffsetToInterfaceDescriptorInstance(InterfaceDescriptorInstance descriptorInstance)
		{
			IMC7plusStruct posType = this;
			// If the implementing type is neither this type nor any base, posType ends null and
			// the method returns null.
			while (posType != null && !ReferenceEquals(posType, descriptorInstance.ImplementingType))
			{
				posType = posType.BaseType;
			}

			IMC7plusTypeMember descriptorMember = null;
			if (posType != null)
			{
				descriptorMember = posType.GetOffsetToInterfaceDescriptor(descriptorInstance.Descriptor);
			}

			return descriptorMember;
		}

		public IMC7plusTypeMember GetOffsetToInterfaceDescriptor(MC7plusInterfaceDescriptor descriptor)
		{
			// Own members are checked first in list order, so a matching field here hides any
			// matching field in a base type.
			foreach (var member in Members)
			{
				if (member.IsFieldOfInterfaceType(descriptor))
				{
					return member;
				}
			}

			return BaseType?.GetOffsetToInterfaceDescriptor(descriptor);
		}

		public uint BitSize { get; private set; }

		public Location Location => Location.Memory;

		/// <summary>
		/// Replaces the whole member list; the bit size is stored exactly as passed, not derived
		/// from the members.
		/// </summary>
		public void SetBody([NotNull] [ItemNotNull] IReadOnlyList<IMC7plusTypeMember> members, uint paddedBitSize)
		{
			Members = members;
			BitSize = paddedBitSize;
		}
	}
}
