/*
 * Keeps a registry of MC7plus types keyed by fully qualified name, prefilled with the built-in
 * scalar types, and builds pointer, string, alias, array, struct and interface types and their
 * initializers for the shared builder interfaces. The constructor first fills the dictionary, then
 * stores its dependencies, and only then builds the derived byte-pointer, one-character string and
 * interface-table-entry types, because those read the scalar getters. Types made by the Create
 * methods are not registered; only AddType puts a type in the dictionary, and it rejects duplicate
 * names. The initializer factories check the target type, then produce scalar, array, struct,
 * reference or string initializers. For struct initializers, this includes walking the base chain
 * and filling descriptor references. The explicit interface members forward to the public ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Serves as both the generic ITypeSystem and the MC7plus-specific one, and all scalar getters
    /// read from DeclaredTypes, so they throw KeyNotFoundException if a built-in entry were removed
    /// or renamed.
    /// </summary>
    internal class MC7plusTypeSystem : IMC7plusTypeSystem, ITypeSystem
    {
        /// <summary>
        /// The descriptor memory.
        /// </summary>
        [NotNull]
        private IDescriptorMemory DescriptorMemory { get; }

        /// <summary>The alignment provider.</summary>
        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        /// <summary>
        /// Gets the declared types.
        /// </summary>
        /// <value>The declared types.</value>
        private IDictionary<FullyQualifiedName, IMC7plusType> DeclaredTypes { get; }

        /// <inheritdoc />
        IType ITypeSystem.Bool => this.Bool;

        /// <inheritdoc />
        public IMC7plusType Bool
            => this.DeclaredTypes[PlusType.BOOL.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Byte8 => this.Byte8;

        /// <inheritdoc />
        public IMC7plusType Byte8
            => this.DeclaredTypes[PlusType.BYTE8.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Byte16 => this.Byte16;

        /// <inheritdoc />
        public IMC7plusType Byte16
            => this.DeclaredTypes[PlusType.BYTE16.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Byte32 => this.Byte32;

        /// <inheritdoc />
        public IMC7plusType Byte32
            => this.DeclaredTypes[PlusType.BYTE32.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Byte64 => this.Byte64;

        /// <inheritdoc />
        public IMC7plusType BBool
            => this.DeclaredTypes[PlusType.BBOOL.ToString()];

        /// <inheritdoc />
        public MC7plusInterfaceTableEntry InterfaceTableEntryType { get; }

        /// <inheritdoc />
        public IMC7plusType BytePtr { get; }

        /// <inheritdoc />
        public MC7plusPersRefType PersBytePtr { get; }

        /// <inheritdoc />
        public IMC7plusType Byte64
            => this.DeclaredTypes[PlusType.BYTE64.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Int8 => this.Int8;

        /// <inheritdoc />
        public IMC7plusType Int8
            => this.DeclaredTypes[PlusType.INT8.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Int16 => this.Int16;

        /// <inheritdoc />
        public IMC7plusType Int16
            => this.DeclaredTypes[PlusType.INT16.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Int32 => this.Int32;

        /// <inheritdoc />
        public IMC7plusType Int32
            => this.DeclaredTypes[PlusType.INT32.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Int64 => this.Int64;

        /// <inheritdoc />
        public IMC7plusType Int64
            => this.DeclaredTypes[PlusType.INT64.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.UInt8 => this.UInt8;

        /// <inheritdoc />
        public IMC7plusType UInt8
            => this.DeclaredTypes[PlusType.UINT8.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.UInt16 => this.UInt16;

        /// <inheritdoc />
        public IMC7plusType UInt16
            => this.DeclaredTypes[PlusType.UINT16.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.UInt32 => this.UInt32;

        /// <inheritdoc />
        public IMC7plusType UInt32
            => this.DeclaredTypes[PlusType.UINT32.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.UInt64 => this.UInt64;

        /// <inheritdoc />
        public IMC7plusType UInt64
            => this.DeclaredTypes[PlusType.UINT64.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Float => this.Float;

        /// <inheritdoc />
        public IMC7plusType Float
            => this.DeclaredTypes[PlusType.FLOAT32.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Double => this.Double;

        /// <inheritdoc />
        public IMC7plusType Double
            => this.DeclaredTypes[PlusType.FLOAT64.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.Char => this.Char;

        /// <inheritdoc />
        public IMC7plusType Char
            => this.DeclaredTypes[PlusType.CHAR8.ToString()];

        /// <inheritdoc />
        IType ITypeSystem.WChar => this.WChar;

        /// <inheritdoc />
        public IMC7plusType WChar
            => this.DeclaredTypes[PlusType.CHAR16.ToString()];

        /// <inheritdoc />
        public IMC7plusType GetType(in FullyQualifiedName name)
            => this.DeclaredTypes.TryGetValue(name, out var type) ? type : null;

        /// <summary>The one character string.</summary>
        [NotNull]
        private IMC7plusString OneCharString { get; }

        /// <summary>The one character w string.</summary>
        [NotNull]
        private IMC7plusString OneCharWString { get; }

        /// <summary>Initializes a new instance of the <see cref="MC7plusTypeSystem"/> class.</summary>
        /// <param name="descriptorMemory">The descriptor memory.</param>
        /// <param name="targetParameters">Parameters for the code generation.</param>
        public MC7plusTypeSystem([NotNull] IDescriptorMemory descriptorMemory, TargetParameters targetParameters)
        {
            // One optimized alignment provider is shared by the struct builders, array builders
            // and unbound-array creation, so all of them lay out and size types by the same rules.
            this.AlignmentProvider = new OptimizedAlignmentProvider();

            // Keys are PlusType.ToString() names, the same strings the scalar getters look up, so
            // a key and its getter must stay in step. The width argument repeats the number in
            // each type name, with 1 for BOOL. BBOOL uses a shared singleton instead of a new
            // MC7plusType.
            this.DeclaredTypes = new Dictionary<FullyQualifiedName, IMC7plusType>
            {
                [PlusType.BOOL.ToString()] = new MC7plusType(PlusType.BOOL, 1),
                [PlusType.BYTE8.ToString()] = new MC7plusType(PlusType.BYTE8, 8),
                [PlusType.BYTE16.ToString()] = new MC7plusType(PlusType.BYTE16, 16),
                [PlusType.BYTE32.ToString()] = new MC7plusType(PlusType.BYTE32, 32),
                [PlusType.BYTE64.ToString()] = new MC7plusType(PlusType.BYTE64, 64),
                [PlusType.INT8.ToString()] = new MC7plusType(PlusType.INT8, 8),
                [PlusType.INT16.ToString()] = new MC7plusType(PlusType.INT16, 16),
                [PlusType.INT32.ToString()] = new MC7plusType(PlusType.INT32, 32),
                [PlusType.INT64.ToString()] = new MC7plusType(PlusType.INT64, 64),
                [PlusType.UINT8.ToString()] = new MC7plusType(PlusType.UINT8, 8),
                [PlusType.UINT16.ToString()] = new MC7plusType(PlusType.UINT16, 16),
                [PlusType.UINT32.ToString()] = new MC7plusType(PlusType.UINT32, 32),
                [PlusType.UINT64.ToString()] = new MC7plusType(PlusType.UINT64, 64),
                [PlusType.FLOAT32.ToString()] = new MC7plusType(PlusType.FLOAT32, 32),
                [PlusType.FLOAT64.ToString()] = new MC7plusType(PlusType.FLOAT64, 64),
                [PlusType.CHAR8.ToString()] = new MC7plusType(PlusType.CHAR8, 8),
                [PlusType.CHAR16.ToString()] = new MC7plusType(PlusType.CHAR16, 16),
                [PlusType.BBOOL.ToString()] = BBoolType.Instance,
            };

            // Set before any derived type is built, because MC7plusInterfaceTableEntry.Declare
            // receives this instance.
            this.DescriptorMemory = descriptorMemory;
            // Read later by CreateArrayTypeBuilder and CreateUnboundArrayType for the array
            // dimension limit.
            this.TargetParameters = targetParameters;

            // Byte8 resolves through the dictionary, so this line must come after it is filled;
            // the resulting pointer is not added to DeclaredTypes.
            this.BytePtr = this.CreatePointerType("REF_TO BYTE", this.Byte8).AsMC7plusType();
            // The cast holds because CreatePointerType always returns an MC7plusPointerType.
            this.PersBytePtr = MC7plusPersRefType.FromPointerType((MC7plusPointerType) this.BytePtr);
            // The one-character string types handed out by GetOneCharString are built once here,
            // with capacity 1.
            this.OneCharString = (IMC7plusString) this.CreateStringType("STRING[1]", this.Char, 1);
            this.OneCharWString = (IMC7plusString) this.CreateStringType("WSTRING[1]", this.WChar, 1);
            // Runs last, after every other property is set, since it is given the whole type
            // system.
            this.InterfaceTableEntryType = MC7plusInterfaceTableEntry.Declare(this);
        }

        /// <summary>
        /// Holds the code generation parameters passed in at construction; MaxArrayDimensions is
        /// read from it.
        /// </summary>
        private TargetParameters TargetParameters { get; }

        /// <inheritdoc />
        public IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes)
        {
            // The null checks come before the type check, so a null argument gives
            // ArgumentNullException rather than BuilderException.
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));

            // Any IMC7plusType passes here, including struct and array types, since only the
            // interface is tested.
            if (!(type is IMC7plusType))
            {
                throw new BuilderException("No scalar type");
            }

            // All() is true for an empty list, so an empty byte list also gets the shared
            // NullInitializer, as does, for example, {0,0,0,0}.
            if (bytes.All(b => b == 0))
            {
                return NullInitializer.Instance;
            }

            // ToArray copies the bytes, so later changes to the caller's list do not reach the
            // initializer.
            return new ScalarInitializer(bytes.ToArray());
        }

        /// <inheritdoc />
        public IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (elementInitializers == null) throw new ArgumentNullException(nameof(elementInitializers));

            // Only IMC7plusArray types are accepted; their CountOfElements fixes how many element
            // initializers are produced.
            if (!(type is IMC7plusArray arrayType))
            {
                throw new BuilderException("No array type");
            }

            // Exactly cnt slots are filled. With 4 elements and two given initializers, slots 0
            // and 1 take them and slots 2 and 3 take the element default. Any extra initializers
            // are never read.
            var cnt = arrayType.CountOfElements;
            var elementInits = new IMemoryInitializer[cnt];
            using (var en = elementInitializers.GetEnumerator())
            {
                for (var idx = 0; idx < cnt; idx++)
                {
                    if (en.MoveNext())
                    {
                        // The cast throws InvalidCastException if the caller passes an initializer
                        // that is not an IMemoryInitializer.
                        elementInits[idx] = (IMemoryInitializer) en.Current;
                    }
                    else
                    {
                        elementInits[idx] = arrayType.ElementType.DefaultInitializer;
                    }
                }

                // Returning inside the using block still disposes the enumerator after the array
                // initializer is built.
                return new ArrayInitializer(arrayType, elementInits);
            }
        }

        /// <inheritdoc />
        public IInitializer CreateStructuredTypeInitializer(
            IType type,
            IReadOnlyList<(FullyQualifiedName MemberName, IInitializer initializer)> memberInitializers)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (memberInitializers == null) throw new ArgumentNullException(nameof(memberInitializers));

            // Captured by the local function, so while it recurses into base types the class and
            // interface descriptor instances are still taken from the most-derived struct.
            var leafStruct = type as IMC7plusStruct;

            // Builds one StructInitializer per level of the inheritance chain, with the base
            // level's initializer nested as baseInit rather than listed among the members.
            IMemoryInitializer GetInitializer(IMC7plusStruct @struct)
            {
                IMemoryInitializer baseInit = null;

                var memberInits = new List<(string memberName, IMemoryInitializer memberInit)>();
                // Walks members in declared order, so memberInits keeps the struct's member order.
                for (var i = 0; i < @struct.Members.Count; i++)
                {
                    var member = @struct.Members[i];
                    switch (member.Name)
                    {
                        // The $base member is not added to memberInits; instead the base type gets
                        // its own recursive initializer.
                        case "$base":
                            baseInit = GetInitializer(@struct.BaseType);
                            continue;

                        // A $cd member, except inside an interface descriptor, is set to reference
                        // the leaf class's descriptor instance. leafStruct is non-null here
                        // because GetInitializer only runs after the check below.
                        case "$cd" when !(@struct is MC7plusInterfaceDescriptor):
                        {
                            var referencedValue = leafStruct.ClassDescriptorInstance;
                            memberInits.Add((
                                member.Name,
                                (IMemoryInitializer) CreateReferenceInitializer(member.Type, referencedValue)));
                            continue;
                        }
                    }

                    // Interface descriptor?
                    if (member.Name.StartsWith("$iDesc"))
                    {
                        // An $iDesc member gets the leaf's descriptor instance for that interface
                        // at the current level. If the field does not name an interface, or the
                        // leaf has no matching instance, BuilderException is thrown.
                        var referencedInterface = member.FieldAsInterface();
                        var interfaceDescriptorInstance = referencedInterface == null
                            ? null
                            : leafStruct.GetInterfaceDescriptorInstance(referencedInterface, @struct);
                        if (interfaceDescriptorInstance == null)
                        {
                            throw new BuilderException(
                                $"Class {leafStruct.Name} has no interface descriptor instance for {referencedInterface?.Name}.");
                        }

                        memberInits.Add((
                            member.Name,
                            (IMemoryInitializer) CreateReferenceInitializer(member.Type, interfaceDescriptorInstance.Instance)));
                    }
                    else
                    {
                        // Supplied initializers are matched by fully qualified name, and the first
                        // match wins. With no match, FirstOrDefault returns a default tuple whose
                        // initializer is null, so the member default is used. Entries that name no
                        // member are ignored.
                        var memberInit = memberInitializers.FirstOrDefault(mi => mi.MemberName == member.FullyQualifiedName).initializer;
                        if (memberInit == null) memberInit = member.DefaultInitializer;
                        memberInits.Add((member.Name, (IMemoryInitializer) memberInit));
                    }
                }

                return new StructInitializer(@struct, baseInit, memberInits);
            }

            // The struct check sits after the local function's declaration but before its only
            // outside call, so recursion never sees a null leaf.
            if (leafStruct == null)
            {
                throw new BuilderException("No struct type");
            }

            return GetInitializer(leafStruct);
        }

        /// <inheritdoc />
        public IInitializer CreateReferenceInitializer(IType type, IValue referencedValue)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (referencedValue == null) throw new ArgumentNullException(nameof(referencedValue));

            // Only a Pointer to an extern address is accepted, so references must point to global
            // values.
            if (!(referencedValue is Pointer pointer) || !pointer.Address.IsExternAddress)
            {
                throw new BuilderException("Value in reference initializer is no global value.");
            }

            // This is tested before the general pointer case below, because a pointer to an
            // unbound array would also match that case and lose its array information.
            if (type is MC7plusPersRefUnboundArrayType ||
                (type is MC7plusPointerType pointerType && pointerType.Pointee is MC7plusUnboundArray))
            {
                // The referenced value's own type must be a concrete array, which
                // UnboundArrayReferenceInitializer pairs with the pointer.
                if (!(pointer.Type is IMC7plusArray arrayType))
                {
                    throw new BuilderException("Value in reference initializer is no array type.");
                }

                return new UnboundArrayReferenceInitializer(pointer, arrayType);
            }

            // Plain pointers and persistent references to non-array types share the same reference
            // initializer.
            if (type is MC7plusPointerType || type is MC7plusPersRefType)
            {
                return new ReferenceInitializer(pointer);
            }

            // Reached for any other type, such as a scalar or a struct.
            throw new BuilderException($"{type.Name} is no persistent reference type or pointer type.");
        }

        /// <inheritdoc />
        public IInitializer CreateStringInitializer(IType stringType, [NotNull] byte[] initialValue)
        {
            if (stringType == null) throw new ArgumentNullException(nameof(stringType));
            if (initialValue == null) throw new ArgumentNullException(nameof(initialValue));

            if (!(stringType is IMC7plusString s))
            {
                throw new BuilderException($"{stringType.Name} is no string type.");
            }

            // Uses the string type's character type and maximum length, with the raw bytes passed
            // through unchanged.
            return new StringInitializer(s.CharType, s.MaxLength, initialValue);
        }

        /// <inheritdoc />
        public IMC7plusString GetOneCharString(PlusType charType)
        {
            // Only the CHAR8 type gets the STRING[1] type; every other value, not just CHAR16,
            // gets the WSTRING[1] type.
            return charType == this.Char.PlusType ? this.OneCharString : this.OneCharWString;
        }

        /// <inheritdoc />
        public void AddType(IMC7plusType type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));

            // The built-in scalar names are pre-registered, so a type named like one of them is
            // rejected as well.
            if (this.DeclaredTypes.ContainsKey(type.Name))
            {
                throw new BuilderException($"Type with name {type.Name} already exists");
            }

            // This is the only place types are registered, which makes them visible to GetType and
            // GetClassTypes.
            this.DeclaredTypes[type.Name] = type;
        }

        /// <inheritdoc />
        public IType CreatePointerType(in FullyQualifiedName name, IType pointeeType)
        {
            if (pointeeType == null) throw new ArgumentNullException(nameof(pointeeType));

            // AsMC7plusType converts the pointee; the returned pointer type is not registered.
            return new MC7plusPointerType(name, pointeeType.AsMC7plusType());
        }

        /// <inheritdoc />
        public IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity)
        {
            if (charType == null) throw new ArgumentNullException(nameof(charType));

            var mc7plusCharType = charType.AsMC7plusType();
            // Only 8-bit and 16-bit character types are allowed; alias or other types whose
            // PlusType differs are rejected.
            if (mc7plusCharType.PlusType != PlusType.CHAR8 && mc7plusCharType.PlusType != PlusType.CHAR16)
            {
                throw new BuilderException($"Unsupported character type {charType.Name} for string type.");
            }

            // The default initializer is a string initializer with no bytes at the full capacity.
            return new MC7plusString(name, mc7plusCharType, capacity)
            {
                DefaultInitializer = new StringInitializer(mc7plusCharType, capacity, Array.Empty<byte>()),
            };
        }

        /// <inheritdoc />
        public IMC7plusStructTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name)
        {
            // Each builder gets a fresh MemoryLayouter but the shared alignment provider and
            // descriptor memory, and a back reference to this type system.
            return new MC7plusStructTypeBuilder(
                this,
                name,
                this.DescriptorMemory,
                new MemoryLayouter(this.AlignmentProvider),
                this.AlignmentProvider);
        }

        /// <inheritdoc />
        public IMC7plusType CreateAliasType(in FullyQualifiedName name, IMC7plusType baseType)
        {
            if (baseType == null) throw new ArgumentNullException(nameof(baseType));

            // The alias is created but not registered; callers must pass it to AddType to make it
            // visible by name.
            return new MC7plusAliasType(name, baseType);
        }

        /// <inheritdoc />
        public IEnumerable<IMC7plusStruct> GetClassTypes() => this.DeclaredTypes.Values.OfType<IMC7plusStruct>().Where(s => s.ClassDescriptor != null);

        /// <inheritdoc />
        IType ITypeSystem.GetType(in FullyQualifiedName name) => GetType(name);

        /// <inheritdoc />
        public IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType)
        {
            if (elementType == null) throw new ArgumentNullException(nameof(elementType));

            // The array builder receives this type system and the target parameters, which carry
            // the dimension limit.
            return new MC7PlusArrayTypeBuilder(name, elementType.AsMC7plusType(), this.AlignmentProvider, this, this.TargetParameters);
        }

        /// <inheritdoc />
        public IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name)
        {
            return new MC7plusInterfaceTypeBuilder(name, this);
        }

        /// <inheritdoc />
        public IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType)
        {
            if (elementType == null) throw new ArgumentNullException(nameof(elementType));
            // Valid dimension counts run from 1 to TargetParameters.MaxArrayDimensions inclusive;
            // anything outside throws ArgumentOutOfRangeException.
            if (dimensions <= 0) throw new ArgumentOutOfRangeException(nameof(dimensions));
            if (dimensions > this.TargetParameters.MaxArrayDimensions)
            {
                throw new ArgumentOutOfRangeException(nameof(dimensions), $"The maximal dimension count of an array is {this.TargetParameters.MaxArrayDimensions}.");
            }

            // The element type is replaced by the alignment provider's allocated type, and that
            // type's bit size is stored with the array, so array layout follows the same alignment
            // rules as structs.
            var allocatedType = this.AlignmentProvider.GetAllocatedType(elementType.AsMC7plusType());
            var allocBitSize = this.AlignmentProvider.GetBitSize(allocatedType);
            return new MC7plusUnboundArray(name, dimensions, allocatedType, allocBitSize);
        }

        /// <inheritdoc />
        void ITypeSystem.AddType(IType type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));

            // A type that is not an IMC7plusType fails with BuilderException naming its runtime
            // class, before the duplicate check in AddType runs.
            AddType(
                (type as IMC7plusType) ??
                throw new BuilderException("Invalid runtime type " + type.GetType().Name + " for MC7+ type."));
        }

        /// <inheritdoc />
        IStructuredTypeBuilder ITypeSystem.CreateStructuredTypeBuilder(in FullyQualifiedName name)
            => CreateStructuredTypeBuilder(name);

        /// <inheritdoc />
        IType ITypeSystem.CreateAliasType(FullyQualifiedName name, IType baseType)
            => CreateAliasType(name, baseType.AsMC7plusType());

        /// <inheritdoc />
        IMC7plusType IMC7plusTypeSystem.GetType(in FullyQualifiedName name) => GetType(in name);

        /// <inheritdoc />
        IMC7plusStructTypeBuilder IMC7plusTypeSystem.CreateStructuredTypeBuilder(in FullyQualifiedName name)
            => CreateStructuredTypeBuilder(name);

        /// <inheritdoc />
        IMC7plusType IMC7plusTypeSystem.CreateAliasType(in FullyQualifiedName name, IMC7plusType baseType)
            => CreateAliasType(name, baseType);

        /// <inheritdoc />
        IType ITypeSystem.CreatePointerType(in FullyQualifiedName name, IType pointeeType)
            => CreatePointerType(name, pointeeType);

        /// <inheritdoc />
        IArrayTypeBuilder ITypeSystem.CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType)
            => CreateArrayTypeBuilder(name, elementType);

        /// <inheritdoc />
        IInterfaceTypeBuilder ITypeSystem.CreateInterfaceTypeBuilder(in FullyQualifiedName name)
            => CreateInterfaceTypeBuilder(name);
    }
}
