using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Writer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder
{
    /// <summary>
    /// <see cref="IMC7plusFunction"/> implementation.
    /// </summary>
    [DebuggerDisplay("{BlockType} {Name.ToString()}")]
    internal class Function : IMC7plusFunction
    {
        private AttributeContainer attributes;

        [NotNull]
        private ISlotProvider SlotProvider { get; }

        [NotNull]
        private Intrinsics Intrinsics { get; }

        [NotNull]
        private IMC7plusTypeSystem TypeSystem { get; }

        [NotNull]
        private IMC7PlusLabel EntryBasicBlockLabel { get; }

        private uint NextLabelId { get; set; }

        private bool IsFinished { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Function"/> class.
        /// </summary>
        /// <param name="blockType">The function's block type.</param>
        /// <param name="name">The C# name.</param>
        /// <param name="symbol">The globally unique assembler symbol name.</param>
        /// <param name="returnParameter">The <see cref="Parameter"/> the user has given to represent the return value; or <c>null</c>.</param>
        /// <param name="parameters">The user supplied parameters.</param>
        /// <param name="attributes">The function's attributes.</param>
        /// <param name="typeSystem">A <see cref="IMC7plusTypeSystem"/>.</param>
        /// <param name="staticMemory">The memory for static variables.</param>
        /// <param name="retainMemory">The memory for retain variables.</param>
        /// <param name="localMemory">The memory for local variables.</param>
        /// <param name="immediateMemory">The memory for immediate values.</param>
        /// <param name="externMemory">The memory for <see langword="extern"/> (e.g. <see cref="BlockType.GlobalDb"/>) variables.</param>
        /// <param name="slotProvider">The <see cref="ISlotProvider"/>.</param>
        /// <param name="intrinsics">A <see cref="Intrinsics"/> provider.</param>
        public Function(
            BlockType blockType,
            FullyQualifiedName name,
            in LinkerSymbol symbol,
            [CanBeNull] Parameter returnParameter,
            [CanBeNull] IReadOnlyCollection<Parameter> parameters,
            AttributeContainer attributes,
            [NotNull] IMC7plusTypeSystem typeSystem,
            [NotNull] IMemory staticMemory,
            [NotNull] IMemory retainMemory,
            [NotNull] ILocalMemory localMemory,
            [NotNull] IImmediateMemory immediateMemory,
            [NotNull] IMemory externMemory,
            [NotNull] ISlotProvider slotProvider,
            [NotNull] Intrinsics intrinsics)
        {
            BlockType = blockType;
            Name = name;
            Symbol = symbol;
            TypeSystem = typeSystem;
            StaticMemory = staticMemory;
            RetainMemory = retainMemory;
            LocalMemory = localMemory;
            ImmediateMemory = immediateMemory;
            ExternMemory = externMemory;
            SlotProvider = slotProvider;
            Intrinsics = intrinsics;

            // The entry label is taken first, so it gets id 0 and every later label gets a higher
            // id; WriteEntryCode relies on this to build the entry block under a label that was
            // reserved before any other block existed.
            EntryBasicBlockLabel = CreateLabel();
            this.attributes = attributes;

            // Parameters must be laid out before the signature is computed, because
            // CreateSignature hashes CallParameters and ReturnParameter; a null parameter
            // collection is treated as empty, so CallParameters is never null afterwards.
            CreateFunctionInterface(returnParameter, parameters ?? Array.Empty<Parameter>());

            Signature = CreateSignature();
        }

        /// <summary>
        /// Blocks are kept ordered by label id, so the first key is the block created earliest; the
        /// entry code jumps to that key, and BasicBlocks enumerates in the same order.
        /// </summary>
        [NotNull]
        private readonly SortedDictionary<ILabel, BasicBlock> basicBlocks = new SortedDictionary<ILabel, BasicBlock>(Label.LabelIdComparer);
        [NotNull]
        private IDictionary<string, (NativeSlot LocalSlot, IMemoryInitializer Initializer)> NamedLocalSlots { get; } = new Dictionary<string, (NativeSlot, IMemoryInitializer)>();

        /// <summary>
        /// Gets the <see cref="IMC7plusFunction"/> callee list.
        /// </summary>
        public ICalleeList CalleeList { get; } = new CalleeList();

        /// <summary>
        /// Gets a value indicating if this function is a prototype.
        /// </summary>
        public bool IsPrototype { get; set; }

        /// <summary>
        /// Gets a value indicating whether this function is an intermediate function.
        /// </summary>
        public bool IsIntermediateFunction { get; set; }

        /// <summary>
        /// Gets the globally unique linker symbol.
        /// </summary>
        public LinkerSymbol Symbol { get; }

        /// <summary>
        /// Gets the function's name.
        /// </summary>
        public FullyQualifiedName Name { get; }

        /// <summary>
        /// Gets a value indicating whether this function is an intrinsic.
        /// </summary>
        public bool IsIntrinsic { get; set; }

        /// <summary>
        /// Gets the function's block type.
        /// </summary>
        public BlockType BlockType { get; }

        /// <summary>
        /// Gets the bit size of the local memory.
        /// </summary>
        public uint LocalBitSize => LocalMemory.BitSize;

        /// <summary>
        /// Gets the signature.
        /// </summary>
        public byte[] Signature { get; }

        /// <summary>
        /// Gets or sets the <see cref="AX.Target.Builder.Itf.Scheduling"/>. Only used when creating a GOB.
        /// </summary>
        public AX.Target.Builder.Itf.Scheduling? Scheduling { get; set; }

        /// <summary>
        /// Gets the function's <see cref="AX.Target.Builder.Itf.TaskConfiguration" />. Only used when creating a TCB.
        /// </summary>
        public AX.Target.Builder.Itf.TaskConfiguration TaskConfiguration { get; set; }

        /// <summary>
        /// Gets the memory for static variables.
        /// </summary>
        public IMemory StaticMemory { get;  }

        /// <summary>
        /// Gets the memory for retentive static variables.
        /// </summary>
        public IMemory RetainMemory { get; }

        /// <summary>
        /// Gets the memory for local variables.
        /// </summary>
        public ILocalMemory LocalMemory { get; }

        /// <summary>
        /// Gets the memory for extern variables.
        /// </summary>
        public IMemory ExternMemory { get; }

        /// <summary>
        /// Gets the memory for immediates.
        /// </summary>
        public IImmediateMemory ImmediateMemory { get; }

        /// <summary>
        /// Gets the optional return <see cref="CallParameter"/>.
        /// </summary>
        public CallParameter ReturnParameter { get; private set; }

        /// <summary>
        /// Gets the normal <see cref="CallParameter"/>s for called functions.
        /// </summary>
        public IReadOnlyList<CallParameter> CallParameters { get; private set; }

        /// <summary>
        /// Gets a value indicating all <see cref="BasicBlock"/>s this function contains.
        /// </summary>
        public IReadOnlyCollection<BasicBlock> BasicBlocks => basicBlocks.Values;

        /// <summary>
        /// Creates an inline assembler basic block.
        /// </summary>
        /// <param name="assembler">The assembler instructions.</param>
        /// <returns>A build <see cref="IBasicBlock"/>.</returns>
        public IBasicBlock CreateAssemblerBlock(string assembler)
        {
            var bbBuilder = (BasicBlockBuilder)CreateBasicBlockBuilder();
            bbBuilder.AddInlineAssembler(assembler);

            return bbBuilder.Build();
        }

        /// <summary>
        /// Adds an inliner basic block to a function.
        /// </summary>
        /// <param name="basicBlock">A <see cref="IBasicBlock"/> to add.</param>
        public void AddBasicBlock(IBasicBlock basicBlock)
        {
            // Adding a block whose label is already present throws, since the dictionary rejects
            // duplicate keys.
            basicBlocks.Add(basicBlock.Label, (BasicBlock)basicBlock);
        }

        /// <summary>
        /// Creates a named value in the static data segment.
        /// </summary>
        /// <param name="name">The value name.</param>
        /// <param name="type">The value type.</param>
        /// <param name="initializer">The optional <see cref="IInitializer"/> for the value.</param>
        /// <returns>An <see cref="IValue"/> slot or reference.</returns>
        public IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null)
        {
            if (initializer != null && !(initializer is IMemoryInitializer))
            {
                throw new BuilderException($"Unsupported initializer type {initializer.GetType()}");
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return StaticMemory.Allocate($"{Name}.{name}", type.AsMC7plusType(), (IMemoryInitializer)initializer);
        }

        /// <summary>
        /// Creates a named value in the retentive data segment.
        /// </summary>
        /// <param name="name">The value name.</param>
        /// <param name="type">The value type.</param>
        /// <param name="initializer">The optional <see cref="IInitializer"/> for the value.</param>
        /// <returns>An <see cref="IValue"/> slot or reference.</returns>
        public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null)
        {
            if (initializer != null && !(initializer is IMemoryInitializer))
            {
                throw new BuilderException($"Unsupported initializer type {initializer.GetType()}");
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return RetainMemory.Allocate($"{Name}.{name}", type.AsMC7plusType(), (IMemoryInitializer)initializer);
        }

        /// <summary>
        /// Allocates a native pointer (e.g. for <see langword="extern"/>.
        /// </summary>
        /// <param name="type">The type being pointed to.</param>
        /// <param name="bitSize">The bit size of the pointee.</param>
        /// <returns>A <see cref="NativeSlot"/> for a native pointer.</returns>
        public NativeSlot CreatePointer(IMC7plusType type, uint bitSize)
        {
            return SlotProvider.CreateNativeSlot(Scope.Local, Location.Reference, type, bitSize);
        }

        /// <summary>
        /// Creates a slot for a value in the BBDT.
        /// </summary>
        /// <param name="type">The type of the value.</param>
        /// <returns>A <see cref="NativeSlot"/>.</returns>
        public NativeSlot CreateValue(IMC7plusType type)
        {
            return CreateValue(type.Location, type);
        }

        /// <summary>
        /// Creates a slot for a value in the BBDT.
        /// </summary>
        /// <param name="location">The location of the value.</param>
        /// <param name="type">The type of the value.</param>
        /// <returns>A <see cref="NativeSlot"/>.</returns>
        public NativeSlot CreateValue(Location location, IMC7plusType type)
        {
            uint bitSize;
            // For pointers the slot is sized by the pointee, not by the pointer type itself.
            if (type is MC7plusPointerType typePointer)
            {
                bitSize = typePointer.Pointee.BitSize;
            }
            else
            {
                bitSize = type.BitSize;
            }

            return SlotProvider.CreateNativeSlot(Scope.Local, location, type, bitSize);
        }

        /// <summary>
        /// Creates a <see cref="IBasicBlockBuilder"/>.
        /// </summary>
        /// <returns>A <see cref="IBasicBlockBuilder"/> that must be completed.</returns>
        public IBasicBlockBuilder CreateBasicBlockBuilder()
        {
            return CreateBasicBlockBuilder(CreateLabel());
        }

        /// <summary>
        /// Creates a <see cref="IBasicBlockBuilder"/>.
        /// </summary>
        /// <param name="label">The block label to use.</param>
        /// <returns>A <see cref="IBasicBlockBuilder"/> that must be completed.</returns>
        private IBasicBlockBuilder CreateBasicBlockBuilder(IMC7PlusLabel label)
        {
            return new BasicBlockBuilder(TypeSystem, CodeBodyDIBuilder, Intrinsics, this, label);
        }

        /// <summary>
        /// Creates an immediate value.
        /// </summary>
        /// <param name="type">The immediate's type.</param>
        /// <param name="value">The immediate's encoded binary value.</param>
        /// <returns>An <see cref="IValue"/>.</returns>
        public IValue CreateImmediate(IType type, IReadOnlyList<byte> value)
        {
            var typeMc7 = type.AsMC7plusType();
            // Values that cannot be encoded inline are only supported for string types, which are
            // placed into immediate memory with a string initializer.
            if (!typeMc7.IsImmediateCodable)
            {
                if (type is IMC7plusString typeString)
                {
                    // must be in memory
                    return ImmediateMemory.Allocate(typeString, new StringInitializer(typeString.CharType, typeString.MaxLength, value.ToArray()));
                }

                throw new BuilderException($"Unsupported immediate type {type.Name}.");
            }

            return Immediate.Create(typeMc7, value);
        }

        /// <summary>
        /// Creates a function-local named value.
        /// </summary>
        /// <param name="name">The value name.</param>
        /// <param name="type">The value type.</param>
        /// <param name="initializer">The optional <see cref="IInitializer"/> for the value.</param>
        /// <returns>An <see cref="IValue"/> slot or reference.</returns>
        /// <exception cref="BuilderException">When the <see name="initializer"/> isn't supported.</exception>
        public IValue CreateNamedValue(string name, IType type, IInitializer initializer = null)
        {
            if (initializer != null && !(initializer is IMemoryInitializer))
            {
                throw new BuilderException($"Unsupported initializer type {initializer.GetType()}");
            }

            // A name that matches a formal parameter, including the return parameter, yields that
            // parameter's block slot and ignores type and initializer.
            if (TryGetCallParameter(name, out var callParameter))
            {
                return callParameter.BlockSlot;
            }

            // Non-pointer types are placed in local memory; pointer types become a native slot
            // whose initializer is emitted later by the entry code.
            if (!(type is MC7plusPointerType pointerType))
            {
                return LocalMemory.Allocate(name, type.AsMC7plusType(), (IMemoryInitializer)initializer);
            }

            var namedLocalSlot = CreatePointer(pointerType.Pointee, pointerType.Pointee.BitSize);
            NamedLocalSlots[name] = (namedLocalSlot, (IMemoryInitializer)initializer);
            return namedLocalSlot;
        }

        /// <summary>
        /// Creates an extern value.
        /// </summary>
        /// <param name="name">The extern's name.</param>
        /// <param name="type">The extern's type.</param>
        /// <returns>An <see cref="IValue"/> that can be read and write to.</returns>
        public IValue CreateExternNamedValue(FullyQualifiedName name, IType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return ExternMemory.Allocate(name.ToString(), type.AsMC7plusType());
        }

        /// <summary>
        /// Sets the initializer for a named value.
        /// </summary>
        /// <param name="name">The value name.</param>
        /// <param name="initializer">The value <see cref="IInitializer"/>.</param>
        public void SetValueInitializer(string name, IInitializer initializer)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (initializer == null)
            {
                throw new ArgumentNullException(nameof(initializer));
            }

            var (value, memory) = GetNamedValueInternal(name);
            // Named local slots are checked by type, because GetNamedValueInternal returns them
            // with no memory.
            if (value is NativeSlot valueSlot)
            {
                // a named local slot - initialized by the entry code
                NamedLocalSlots[name] = (valueSlot, (IMemoryInitializer)initializer);
                return;
            }

            if (memory != null)
            {
                // can be local, extern, static or retain memory
                if ((value is Pointer pointer && pointer.Address.Area == Area.ExtSource) || memory == LocalMemory)
                {
                    // Extern variables live in the source DB and locals are allocated under their plain name, so
                    // the name isn't fully qualified here.
                    memory.SetInitializer(name, (IMemoryInitializer)initializer);
                }
                else
                {
                    memory.SetInitializer($"{Name}.{name}", (IMemoryInitializer)initializer);
                }

                return;
            }

            // Reached only when no memory holds the name and the value is not a native slot.
            throw new BuilderException($"Value '{name}' in function '{Name}' not found.");
        }

        /// <summary>
        /// Gets the instance <see cref="Parameter" />.
        /// </summary>
        public CallParameter InstanceParameter { get; private set; }

        /// <summary>
        /// Gets a <see cref="CallParameter"/> by name.
        /// </summary>
        /// <param name="name">The name of the user parameter or <see langword="null"/> for the return parameter.</param>
        /// <returns>A <see cref="CallParameter"/>.</returns>
        public CallParameter GetCallParameterWithReturn(string name)
        {
            if (TryGetCallParameter(name, out var callParameter))
            {
                return callParameter;
            }

            throw new BuilderException($"{Symbol} has no formal parameter {name}");
        }

        /// <summary>
        /// Gets all <see cref="CallParameter"/>s, including the return parameter.
        /// </summary>
        /// <returns>This instances' <see cref="CallParameter"/>s.</returns>
        public IEnumerable<CallParameter> GetCallParametersWithReturn()
        {
            foreach (var callParameter in CallParameters)
            {
                yield return callParameter;
            }

            if (ReturnParameter != null)
            {
                yield return ReturnParameter;
            }
        }

        /// <summary>
        /// May run only once; a second call throws instead of emitting entry code twice.
        /// </summary>
        public void Finish()
        {
            if (IsFinished)
            {
                throw new InvalidOperationException($"{nameof(Function)} '{Name}' is already finished.");
            }

            WriteEntryCode();
            IsFinished = true;
        }

        private byte[] CreateSignature()
        {
            // A "signature" attribute replaces the hash; its value must parse as a ulong, and the
            // result is the 8 bytes of that number in the machine's byte order.
            if (attributes.TryGet("signature", out var signatureAttribute))
            {
                // allow to override the compile time signature generation. Mainly used for ProOb32 box functions.
                return BitConverter.GetBytes(ulong.Parse(signatureAttribute.Value));
            }

            return CalculateSignature();
        }

        [NotNull]
        private byte[] CalculateSignature()
        {
            using (var sha = SHA256.Create())
            {
                // Order matters: normal parameters in CallParameters order, then the return
                // parameter; any change to order, naming, types or slot layout changes the
                // signature.
                foreach (var callParameter in CallParameters)
                {
                    AppendParameterToSha(sha, callParameter);
                }

                if (ReturnParameter != null)
                {
                    AppendParameterToSha(sha, ReturnParameter);
                }

                // Finishing with an empty block is required before sha.Hash can be read.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

                var signature = MC7plusSignature.FromByteArray(sha.Hash);
                return signature.SignatureBytes;
            }
        }

        /// <summary>
        /// Each field is hashed without separators or length prefixes, so the byte stream is a
        /// plain concatenation of names, directions, passing modes, types and slot data for block
        /// and caller side.
        /// </summary>
        private static void AppendParameterToSha(SHA256 sha, CallParameter parameter)
        {
            var encoding = System.Text.Encoding.UTF8;

            sha.TransformBlock(encoding.GetBytes(parameter.Name));
            sha.TransformBlock(BitConverter.GetBytes((ushort)parameter.Direction));
            sha.TransformBlock(BitConverter.GetBytes((ushort)parameter.Passing));
            sha.TransformBlock(encoding.GetBytes(parameter.Type.ToString()));
            sha.TransformBlock(encoding.GetBytes(parameter.BlockSlot.Location.ToString()));
            sha.TransformBlock(BitConverter.GetBytes((uint)parameter.BlockSlot.Scope));
            sha.TransformBlock(BitConverter.GetBytes(parameter.BlockSlot.Number));
            sha.TransformBlock(encoding.GetBytes(parameter.CallSlot.Location.ToString()));
            sha.TransformBlock(BitConverter.GetBytes((uint)parameter.CallSlot.Scope));
            sha.TransformBlock(BitConverter.GetBytes(parameter.CallSlot.Number));
        }

        private void WriteEntryCode()
        {
            var bb = (BasicBlockBuilder)CreateBasicBlockBuilder(EntryBasicBlockLabel);
            // A prototype gets no parameter loads or initialization; it still gets an entry block
            // only if something was emitted, which here never happens.
            if (!this.IsPrototype)
            {
                // assign all parameters to address slots
                if (!IsIntermediateFunction && CodeBodyDIBuilder != null)
                {
                    foreach (var parameter in GetCallParametersWithReturn())
                    {
                        // Pointer parameters are skipped because their values cannot be copied
                        // into address slots.
                        if (!(parameter.Type is MC7plusPointerType)) // can't copy pointers
                        {
                            bb.EmitTcsAndLoadValue(parameter.BlockSlot);
                        }
                    }

                    foreach (var (_, allocatedPointer) in LocalMemory.GetAllocations())
                    {
                        bb.EmitTcsAndLoadValue(allocatedPointer);
                    }
                }

                // Named local slots are pointer values, so they can only be bound to a reference
                // or set to null; any other initializer fails the build here.
                foreach (var localVariable in NamedLocalSlots)
                {
                    var initializer = localVariable.Value.Initializer;
                    if (initializer is ReferenceInitializer referenceInitializer)
                    {
                        bb.CreateLocalReferenceInitialization(localVariable.Value.LocalSlot, referenceInitializer.Reference);
                    }
                    else if (initializer == null || initializer is NullInitializer)
                    {
                        bb.CreateSetNativePointerNull(localVariable.Value.LocalSlot);
                    }
                    else
                    {
                        throw new BuilderException("Cannot initialize local non-reference type.");
                    }
                }

                foreach (var allocationInitializer in LocalMemory.GetInitializers())
                {
                    var offset = allocationInitializer.Item1;
                    var memoryInitializer = allocationInitializer.Item2;
                    bb.CreateMemoryInitialization(memoryInitializer.GetInitialBytes(offset));
                }
            }

            // An entry block is added only if it received at least one instruction; it then either
            // jumps to the earliest block or, with no blocks at all, returns.
            if (!bb.FirstInstruction)
            {
                // At this point the entry block itself has not been added yet, so the first key is
                // the earliest user block.
                var firstLabel = basicBlocks.Keys.FirstOrDefault();
                if (firstLabel != null)
                {
                    bb.CreateGoto(firstLabel);
                }
                else
                {
                    bb.CreateReturn();
                }

                AddBasicBlock(bb.Build());
            }
        }

        private void CreateFunctionInterface([CanBeNull] Parameter returnParameter, [NotNull] IReadOnlyCollection<Parameter> parameters)
        {
            // Number of the most recent block slot placed at the reference location; a later
            // reference parameter without an explicit slot gets the next number, but never less
            // than 2.
            uint lastBlockPointerNumber = 0;
            CallParameter CreateAndAddCallParameter(Parameter formalParameter)
            {
                var mc7plusType = formalParameter.Type.AsMC7plusType();
                bool passAsReference;
                uint bitSize;
                if (mc7plusType is MC7plusPointerType pointerType)
                {
                    passAsReference = true;
                    bitSize = pointerType.Pointee.BitSize;
                }
                else
                {
                    passAsReference = false;
                    bitSize = mc7plusType.BitSize;
                }

                Location location;
                if (formalParameter.Passing == ParameterPassing.ByReference)
                {
                    // A pointer-typed parameter is already a reference, so asking to pass it by
                    // reference as well is rejected.
                    if (passAsReference)
                    {
                        throw new BuilderException($"Unable to pass reference type {mc7plusType.Name} by reference " +
                                                   $"for parameter {formalParameter.Name} in function {Name}.");
                    }

                    location = Location.Reference; // call by reference
                }
                else
                {
                    location = mc7plusType.IsComplex ? Location.Reference : mc7plusType.Location; // complex values go by a pointer to them
                }

                uint? referencedSlot = null;
                if (formalParameter.TryGetAttribute("slot", out var slot))
                {
                    referencedSlot = uint.Parse(slot.Value);
                }

                // if no slot has been assigned explicitly look at instance and last parameter
                if (!referencedSlot.HasValue && location == Location.Reference)
                {
                    if (formalParameter.IsInstance)
                    {
                        referencedSlot = 4;
                    }
                    else
                    {
                        // A parameter placed after the instance continues from whatever number the
                        // instance slot received, so processing order in the caller below decides
                        // the numbering.
                        referencedSlot = Math.Max(lastBlockPointerNumber + 1, 2u);
                    }
                }

                var blockSlot = SlotProvider.CreateNativeSlot(Scope.Block, location, mc7plusType, bitSize, referencedSlot);
                // Tracks the slot number the provider actually returned, which may differ from the
                // requested one.
                if (blockSlot.Location == Location.Reference)
                {
                    lastBlockPointerNumber = blockSlot.Number;
                }

                // The caller-side slot reuses the block slot's number so both sides of a call
                // refer to the same position.
                var callSlot = SlotProvider.CreateNativeSlot(Scope.Caller, location, mc7plusType, bitSize, blockSlot.Number);

                return new CallParameter(formalParameter, callSlot, blockSlot, mc7plusType);
            }

            // The return parameter is laid out before the instance and the other parameters, so a
            // by-reference return value takes the first automatic reference slot.
            ReturnParameter = returnParameter != null ? CreateAndAddCallParameter(returnParameter) : null;

            // Only the first parameter flagged as instance is treated specially; any further ones
            // fall into the ordinary list below.
            var instanceParameter = parameters.FirstOrDefault(p => p.IsInstance);
            if (instanceParameter != null)
            {
                InstanceParameter = CreateAndAddCallParameter(instanceParameter);
            }

            var mc7plusParameters = parameters.Where(p => !p.IsInstance).Select(CreateAndAddCallParameter).ToList();
            if (InstanceParameter != null)
            {
                // The instance parameter is always first in CallParameters regardless of where it
                // appeared in the input, which also fixes its position in the signature hash.
                mc7plusParameters.Insert(0, InstanceParameter);
            }

            CallParameters = mc7plusParameters;
        }

        private bool TryGetCallParameter(string name, out CallParameter callParameter)
        {
            if (ReturnParameter != null && ReturnParameter.Name == name)
            {
                callParameter = ReturnParameter;
            }
            else
            {
                callParameter = CallParameters.FirstOrDefault(p => p.Name == name);
            }

            return callParameter != null;
        }

        private IMC7PlusLabel CreateLabel() => new Label(GetNextLabelId());

        /// <summary>
        /// Gets a new unique label id.
        /// </summary>
        /// <returns>A new label id.</returns>
        public uint GetNextLabelId()
        {
            // Post-increment hands out the current value, so ids start at 0 and each call returns
            // a new one.
            return NextLabelId++;
        }

        /// <summary>
        /// Gets or sets the <see cref="ICodeBodyDIBuilder"/>.
        /// </summary>
        public ICodeBodyDIBuilder CodeBodyDIBuilder { get; set; }

        /// <summary>
        /// Gets a named value, including parameters.
        /// </summary>
        /// <param name="name">The name of the value.</param>
        /// <returns>An <see cref="IMC7PlusValue"/>.</returns>
        public IMC7PlusValue GetNamedValue(string name)
        {
            return GetNamedValueInternal(name).Value;
        }

        /// <summary>
        /// Gets all attributes.
        /// </summary>
        /// <returns>This functions's attributes.</returns>
        public IEnumerable<AX.Target.Builder.Itf.Attribute> GetAttributes()
        {
            return attributes.GetAll();
        }

        /// <summary>
        /// Gets an attribute.
        /// </summary>
        /// <param name="key">The attribute key.</param>
        /// <param name="pragma">A strongly typed <see cref="AX.Target.Builder.Itf.Attribute"/>.</param>
        /// <returns><c>true</c> if the attribute with <see name="key"/> is present; otherwise <c>false</c>.</returns>
        public bool TryGetAttribute(string key, out AX.Target.Builder.Itf.Attribute pragma)
        {
            return attributes.TryGet(key, out pragma);
        }

        /// <summary>
        /// Adds an additional attribute.
        /// </summary>
        /// <param name="pragma">A <see cref="AX.Target.Builder.Itf.Attribute"/>.</param>
        /// <exception cref="BuilderException">Is reported if the attribute has already been added or was already retrieved by this function.</exception>
        public void AddAttribute(in AX.Target.Builder.Itf.Attribute pragma)
        {
            attributes.Add(pragma);
        }

        /// <summary>
        /// Lookup order is local, extern, static, retentive, then named local slots; an earlier
        /// memory hides a same-named value in a later one. An unknown name returns a null value and
        /// null memory.
        /// </summary>
        private (IMC7PlusValue Value, IMemory Memory) GetNamedValueInternal(string name)
        {
            var nameFqn = new FullyQualifiedName(name);
            IMC7PlusValue value = LocalMemory.GetValue(name);
            if (value != null)
            {
                return (value, LocalMemory);
            }

            var externValue = ExternMemory.GetAllocation(nameFqn);
            if (externValue != null)
            {
                return (externValue, ExternMemory);
            }
            value = StaticMemory.GetAllocation($"{Name}.{name}");
            if (value != null)
            {
                return (value, StaticMemory);
            }

            value = RetainMemory.GetAllocation($"{Name}.{name}");
            if (value != null)
            {
                return (value, RetainMemory);
            }

            NamedLocalSlots.TryGetValue(name, out var item);
            value = item.LocalSlot;
            return (value, null);
        }

        [NotNull]
        [UsedImplicitly]
        [ExcludeFromCodeCoverage]
        public string CodeBody
        {
            get
            {
                var stringWriter = new StringWriter();
                var writer = MC7TextWriter.Create(stringWriter);
                foreach (var basicBlock in BasicBlocks)
                {
                    basicBlock.WriteTo(writer);
                }

                return stringWriter.ToString();
            }
        }

        /// <inheritdoc cref="IAttributable.AddAttribute" />
        void IAttributable.AddAttribute(in AX.Target.Builder.Itf.Attribute attribute)
        {
            AddAttribute(attribute);
        }
    }
}
