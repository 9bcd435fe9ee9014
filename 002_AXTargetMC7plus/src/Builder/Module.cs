/*
 * Builds one code module and owns its global memories. Volatile and retentive globals live in
 * extern memories, while input, output and classic globals are laid out in memories whose pointers
 * are bound to areas I, Q and G. Functions are created as OB or FC blocks, collected in a list and
 * registered in the definitions table under a mangled linker symbol, and extern functions are
 * bound to definitions already in that table. Finish first replaces every interface vtable slot of
 * every class type with a generated shim, then hands the module to a module writer, and may
 * succeed only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using AX.Target.MC7plus.Writer;
using JetBrains.Annotations;
using Area = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Area;

namespace AX.Target.MC7plus.Builder
{
    [DebuggerDisplay("{Name.ToString()}")]
    internal class Module : IMC7plusModule
    {
        /// <summary>
        /// Input area memory; it is filled only by Allocate with an explicit offset, and its
        /// pointers carry Area.I.
        /// </summary>
        [NotNull] private IMemory InputMemory { get; }

        /// <summary>
        /// Output area memory; it is filled only by Allocate with an explicit offset, and its
        /// pointers carry Area.Q.
        /// </summary>
        [NotNull] private IMemory OutputMemory { get; }

        /// <summary>
        /// Classic global memory; it is filled only by Allocate with an explicit offset, and its
        /// pointers carry Area.G.
        /// </summary>
        [NotNull] private IMemory GlobalClassicMemory { get; }

        [NotNull] private IWriterFactory WriterFactory { get; }

        [NotNull] private IMC7plusTypeSystem MC7PlusTypeSystem { get; }

        [NotNull] private Intrinsics Intrinsics { get; }

        /// <summary>
        /// Set only after the module writer has returned, so a writer that throws leaves the module
        /// unfinished.
        /// </summary>
        private bool IsFinished { get; set; }

        /// <summary>
        /// Default target of CreateGlobalVariable when no area is given, and the first memory that
        /// GetGlobalValueInternal searches.
        /// </summary>
        public IMemory GlobalVolatileMemory { get; }

        public IMemory GlobalRetainMemory { get; }

        /// <summary>
        /// Holds every function made by AddFunctionInternal, including prototypes and interface
        /// shims; bound extern functions are not added here.
        /// </summary>
        [NotNull] [ItemNotNull] private readonly ICollection<IMC7plusFunction> functions = new List<IMC7plusFunction>();

        public Module(FullyQualifiedName name, [NotNull] IWriterFactory writerFactory,
                      [NotNull] IMC7plusTypeSystem typeSystem, [NotNull] IDefinitionsTable definitionsTable,
                      [NotNull] IDescriptorMemory descriptorMemory, [NotNull] IDebugInfoBuilder debugInfoBuilder,
                      [NotNull] Intrinsics intrinsics)
        {
            Name = name;
            WriterFactory = writerFactory;
            // Both properties hold the same object: TypeSystem exposes it through the public
            // interface, and MC7PlusTypeSystem is used to enumerate class types in
            // BuildInterfaceFunctions.
            TypeSystem = MC7PlusTypeSystem = typeSystem;
            DefinitionsTable = definitionsTable;
            DescriptorMemory = descriptorMemory;
            DebugInfoBuilder = debugInfoBuilder;
            Intrinsics = intrinsics;

            // Volatile and retentive globals use ExternMemory, while the three area memories below
            // use classic alignment and a pointer factory fixed to one area.
            GlobalVolatileMemory = new ExternMemory();
            GlobalRetainMemory = new ExternMemory();
            InputMemory = new Memory.Memory(new ClassicAlignmentProvider(), CreatePointerFactory(Area.I), DefinitionsTable);
            OutputMemory = new Memory.Memory(new ClassicAlignmentProvider(), CreatePointerFactory(Area.Q), DefinitionsTable);
            GlobalClassicMemory = new Memory.Memory(new ClassicAlignmentProvider(), CreatePointerFactory(Area.G), DefinitionsTable);
        }

        public FullyQualifiedName Name { get; }

        public ITypeSystem TypeSystem { get; }

        public IEnumerable<IMC7plusFunction> Functions => functions;

        public IDefinitionsTable DefinitionsTable { get; }

        public IDescriptorMemory DescriptorMemory { get; }

        private IDebugInfoBuilder DebugInfoBuilder { get; }

        /// <summary>
        /// Concatenates in the order volatile, retain, input, output, classic; GetAllocations runs
        /// on each memory here, and only the concatenation is deferred until enumeration.
        /// </summary>
        public IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)> GetGlobalValues()
        {
            IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)>
                volatileMemoryAllocation = GlobalVolatileMemory.GetAllocations();
            IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)>
                retainMemoryAllocation = GlobalRetainMemory.GetAllocations();
            IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)> inputMemoryAllocation = InputMemory.GetAllocations();
            IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)> outputMemoryAllocation = OutputMemory.GetAllocations();
            IEnumerable<(FullyQualifiedName FQN, Pointer Pointer)>
                classicMemoryAllocation = GlobalClassicMemory.GetAllocations();

            return volatileMemoryAllocation.Concat(retainMemoryAllocation)
                                           .Concat(inputMemoryAllocation)
                                           .Concat(outputMemoryAllocation).Concat(classicMemoryAllocation);
        }

        public IDebugInfoBuilder GetDebugInfoBuilder() { return DebugInfoBuilder; }

        /// <summary>
        /// Every module returns the same CompileTimeBuilder.Instance rather than a builder of its
        /// own.
        /// </summary>
        public ICompileTimeBuilder GetCompileTimeBuilder() { return CompileTimeBuilder.Instance; }

        public IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling,
                                          Parameter returnParameter = null,
                                          IReadOnlyList<Parameter> parameters = null,
                                          AttributeContainer attributes = default)
        {
            // Entry functions are OB blocks, and their scheduling is set before the function is
            // registered in the definitions table.
            Function function = AddFunctionInternal(BlockType.OB, name, returnParameter, parameters, attributes);
            function.Scheduling = scheduling;
            DefinitionsTable.AddDefinition(function);
            return function;
        }

        public IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name,
                                                               TaskConfiguration taskConfiguration,
                                                               Parameter returnParameter = null,
                                                               IReadOnlyList<Parameter> parameters = null,
                                                               AttributeContainer attributes = default)
        {
            // Same as AddEntryFunction, except that the OB carries a task configuration instead of
            // a scheduling.
            Function function = AddFunctionInternal(BlockType.OB, name, returnParameter, parameters, attributes);
            function.TaskConfiguration = taskConfiguration;
            DefinitionsTable.AddDefinition(function);
            return function;
        }

        public IFunction AddFunction(FullyQualifiedName name, Parameter returnParameter = null,
                                     IReadOnlyList<Parameter> parameters = null,
                                     AttributeContainer attributes = default)
        {
            // Ordinary functions are FC blocks with no scheduling or task configuration.
            Function function = AddFunctionInternal(BlockType.FC, name, returnParameter, parameters, attributes);

            DefinitionsTable.AddDefinition(function);
            return function;
        }

        public IFunction AddExternFunction(FullyQualifiedName name, Parameter returnParameter = null,
                                           IReadOnlyList<Parameter> parameters = null,
                                           AttributeContainer attributes = default)
        {
            // Nothing is created here: the extern function must already be in the definitions
            // table under the mangled symbol.
            return BindParametersToExternFunction(name, returnParameter, parameters, attributes);
        }

        public IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null,
                                              IReadOnlyList<Parameter> parameters = null,
                                              AttributeContainer attributes = default)
        {
            // A prototype is an FC whose body is one block that only returns; it is finished
            // before registration, so it is complete when others look it up.
            Function function = AddFunctionInternal(BlockType.FC, name, returnParameter, parameters, attributes);
            function.IsPrototype = true;

            IBasicBlockBuilder basicBlockBuilder = function.CreateBasicBlockBuilder();
            basicBlockBuilder.CreateReturn();
            function.AddBasicBlock(basicBlockBuilder.Build());
            function.Finish();

            DefinitionsTable.AddDefinition(function);

            return function;
        }

        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, IInitializer? initializer = null,
                                           AttributeContainer attributes = default)
        {
            // A null type throws ArgumentNullException, and any initializer that is not an
            // IMemoryInitializer throws BuilderException before anything is allocated.
            if (type is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (initializer is not null && initializer is not IMemoryInitializer)
            {
                throw new BuilderException($"Unsupported initializer type {initializer.GetType()}");
            }

            // The allocation is named by the full name's ToString, whereas CreateRetentiveVariable
            // uses only LocalName.
            return GlobalVolatileMemory.Allocate(name.ToString(), type.AsMC7plusType(),
                                                 (IMemoryInitializer?)initializer);
        }

        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, GlobalMemoryArea globalMemory,
                                           Offset offset)
        {
            if (type is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            IMC7plusType mc7plusType = type.AsMC7plusType();

            // Placement is left to Allocate, which accepts only the input, output and classic
            // areas and throws for any other area.
            return Allocate(name.ToString(), globalMemory, offset, mc7plusType);
        }

        public IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, IType type,
                                              IInitializer? initializer = null)
        {
            if (type is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (initializer is not null && initializer is not IMemoryInitializer)
            {
                throw new BuilderException($"Unsupported initializer type {initializer.GetType()}");
            }

            // Retentive allocations are keyed by LocalName alone, not by the full name string.
            return GlobalRetainMemory.Allocate(fullyQualifiedName.LocalName, type.AsMC7plusType(),
                                               (IMemoryInitializer?)initializer);
        }

        public void SetVariableInitializer(FullyQualifiedName name, IInitializer initializer)
        {
            if (initializer is null)
            {
                throw new ArgumentNullException(nameof(initializer));
            }

            (_, IMemory memory) = GetGlobalValueInternal(name);

            // This explicit cast throws InvalidCastException when the initializer is not an
            // IMemoryInitializer.
            memory.SetInitializer(name, (IMemoryInitializer)initializer);
        }

        public Pointer GetGlobalValue(FullyQualifiedName name)
        {
            (Pointer globalValue, _) = GetGlobalValueInternal(name);

            return globalValue;
        }

        public void Finish()
        {
            if (IsFinished)
            {
                throw new InvalidOperationException($"{nameof(Module)} '{Name}' is already finished.");
            }

            // Shims must be built before writing, so that the vtables the writer emits already
            // point at them.
            BuildInterfaceFunctions();

            WriterFactory.CreateModuleWriter().Write(this);

            IsFinished = true;
        }

        /// <summary>
        /// For each class type with interface descriptor instances, each slot i of the interface
        /// vtable is paired with slot i of the instance vtable, and that instance slot is
        /// overwritten with a shim. This relies on the instance vtable having at least as many
        /// entries as the interface vtable. A shim already defined under the same mangled symbol is
        /// reused, so several classes or passes can share one definition.
        /// </summary>
        private void BuildInterfaceFunctions()
        {
            var classTypes = MC7PlusTypeSystem.GetClassTypes();
            foreach (IMC7plusStruct classType in classTypes)
            {
                var interfaces = classType.InterfaceDescriptorInstances;
                if (interfaces is null)
                {
                    continue;
                }

                foreach (InterfaceDescriptorInstance instance in interfaces)
                {
                    MC7plusInterfaceDescriptor descriptor = instance.Descriptor;
                    VTableType instanceVTable = instance.VTable;
                    VTableType interfaceVTable = descriptor.VTable;

                    for (var functionIndex = 0; functionIndex < interfaceVTable.VirtualFunctions.Count; functionIndex++)
                    {
                        IMC7plusFunction interfaceFunction = interfaceVTable.VirtualFunctions[functionIndex];

                        // Example: descriptor IFoo, function Run and class Motor give
                        // "$IFoo_Run_Motor"; if the implementing type is Base, the name becomes
                        // "$IFoo_Run_Motor_Base", so inherited implementations get their own shim.
                        string functionName = $"${descriptor.Name}_{interfaceFunction.Name.LocalName}_{classType.Name}";
                        if (instance.ImplementingType != classType)
                        {
                            functionName += $"_{instance.ImplementingType.Name}";
                        }

                        var fullyQualifiedFunctionName = new FullyQualifiedName(functionName);
                        Parameter[] parameters =
                            interfaceFunction.CallParameters.Select(p => p.Parameter).ToArray();
                        // Mangling uses the interface function's parameters, so the symbol matches
                        // the signature the shim is created with.
                        string mangledName =
                            Mangling.MangleFunction(ref fullyQualifiedFunctionName, parameters);

                        IMC7plusFunction generatedInterfaceShim;
                        var linkerSymbol = new LinkerSymbol(mangledName);
                        if (DefinitionsTable.GetDefinition(in linkerSymbol) is IMC7plusFunction alreadyDefinedShim)
                        {
                            generatedInterfaceShim = alreadyDefinedShim;
                        }
                        else
                        {
                            // Only read when no shim exists yet; the original implementation at
                            // the same index becomes the shim's call target.
                            IMC7plusFunction implementingFunction = instanceVTable.VirtualFunctions[functionIndex];

                            generatedInterfaceShim =
                                BuildInterfaceIntermediateFunction(fullyQualifiedFunctionName.ToString(), instance,
                                                                   interfaceFunction, implementingFunction, classType);
                        }

                        // After this, the instance vtable slot holds the shim and no longer holds
                        // the implementing function itself.
                        instanceVTable.VirtualFunctions[functionIndex] = generatedInterfaceShim;
                    }
                }
            }
        }

        /// <summary>
        /// Generates an FC with the interface function's return and parameters, marks it as
        /// intermediate and registers it before its body is built. Control flows entry, then cast
        /// or skip, then call. The entry block loads the instance pointer from the interface's
        /// instance slot. A non-null pointer is replaced by the interface-to-class cast for this
        /// descriptor instance, while a null pointer passes unchanged. The call block then invokes
        /// the implementing function and copies its result into the shim's return slot.
        /// </summary>
        [NotNull]
        private IMC7plusFunction BuildInterfaceIntermediateFunction([NotNull] string name,
                                                                    [NotNull] InterfaceDescriptorInstance
                                                                        descriptorInstance,
                                                                    [NotNull] IMC7plusFunction interfaceFunction,
                                                                    [NotNull] IMC7plusFunction implementingFunction,
                                                                    [NotNull] IMC7plusStruct classType)
        {
            var functionName = (FullyQualifiedName)name;
            Function interfaceShimFunction =
                AddFunctionInternal(BlockType.FC, functionName, interfaceFunction.ReturnParameter?.Parameter,
                                    interfaceFunction.CallParameters.Select(p => p.Parameter).ToArray());
            interfaceShimFunction.IsIntermediateFunction = true;
            DefinitionsTable.AddDefinition(interfaceShimFunction);

            // All four builders are created up front so their labels exist before the forward
            // jumps that target them.
            var basicBlockBuilder = (BasicBlockBuilder)interfaceShimFunction.CreateBasicBlockBuilder();
            var instanceCastBlockBuilder = (BasicBlockBuilder)interfaceShimFunction.CreateBasicBlockBuilder();
            IBasicBlockBuilder skipCastBlockBuilder = interfaceShimFunction.CreateBasicBlockBuilder();
            var callBlockBuilder = (BasicBlockBuilder)interfaceShimFunction.CreateBasicBlockBuilder();

            NativeSlot thisRef = interfaceFunction.InstanceParameter.BlockSlot;
            var instancePointer = (NativeSlot)basicBlockBuilder.CreateDereference(thisRef.Type, thisRef);

            IMC7PlusValue condition = basicBlockBuilder.CreateIsNativePointerNotNull(instancePointer);

            // The cast is only applied to a non-null pointer; the null case skips it.
            basicBlockBuilder.CreateIfThenElse(condition, instanceCastBlockBuilder.Label, skipCastBlockBuilder.Label);
            interfaceShimFunction.AddBasicBlock(basicBlockBuilder.Build());

            var interfaceCastResult = (NativeSlot)instanceCastBlockBuilder.CreateCastInterfaceToClass(classType,
                                                                                                    descriptorInstance,
                                                                                                    thisRef);

            // Overwrites the slot read in the entry block, so the call block always reads
            // instancePointer, whichever branch ran.
            instanceCastBlockBuilder.CreateAssignNativePointers(instancePointer, interfaceCastResult);
            instanceCastBlockBuilder.CreateGoto(callBlockBuilder.Label);
            interfaceShimFunction.AddBasicBlock(instanceCastBlockBuilder.Build());

            // On the null path instancePointer keeps its null value and the implementing function
            // is still called with it.
            skipCastBlockBuilder.CreateGoto(callBlockBuilder.Label);
            interfaceShimFunction.AddBasicBlock(skipCastBlockBuilder.Build());

            IValue result = callBlockBuilder.CreateCall(implementingFunction, implementingFunction.CallParameters.Select(p =>
            {
                // The instance argument receives the cast pointer; every other argument is the
                // implementing function's own parameter block slot.
                IValue argumentValue = p.Parameter.IsInstance ? instancePointer : p.BlockSlot;
                return new Argument(p.Name, argumentValue);
            }).ToArray());

            // Void interface functions skip the assignment, and the call result is then discarded.
            if (interfaceFunction.ReturnParameter is not null)
            {
                callBlockBuilder.CreateAssign(interfaceFunction.ReturnParameter.Type,
                                              interfaceFunction.ReturnParameter.BlockSlot, result);
            }

            callBlockBuilder.CreateReturn();
            interfaceShimFunction.AddBasicBlock(callBlockBuilder.Build());

            interfaceShimFunction.Finish();

            return interfaceShimFunction;
        }

        /// <summary>
        /// Creates the linker symbol from the name and parameters, then builds a Function with its
        /// own fresh memories. These are three extern memories, a local memory in the Temp area, an
        /// immediate memory chosen by block type and a new slot provider. The function is added to
        /// the list but not to the definitions table; every caller does that itself.
        /// </summary>
        [NotNull]
        private Function AddFunctionInternal(BlockType blockType, FullyQualifiedName name,
                                             [CanBeNull] Parameter returnParameter,
                                             [CanBeNull] IReadOnlyCollection<Parameter> parameters,
                                             AttributeContainer attributes = default)
        {
            var linkerSymbol = CreateLinkerSymbol(name, parameters);
            var function = new Function(blockType, name, linkerSymbol, returnParameter, parameters,
                                         attributes, MC7PlusTypeSystem, new ExternMemory(),
                                         new ExternMemory(), new LocalMemory(CreatePointerFactory(Area.Temp)),
                                         new ImmediateMemory(blockType), new ExternMemory(), new SlotProvider(), Intrinsics);
            functions.Add(function);

            return function;
        }

        [NotNull]
        private IFunction BindParametersToExternFunction(FullyQualifiedName name,
                                                         [CanBeNull] Parameter returnParameter,
                                                         [CanBeNull] [ItemNotNull] IReadOnlyCollection<Parameter> parameters,
                                                         AttributeContainer attributes)
        {
            LinkerSymbol symbol = CreateLinkerSymbol(name, parameters);

            // A definition that exists under this symbol but is not an ExternFunction is rejected
            // in the same way as a missing one.
            if (DefinitionsTable.GetDefinition(in symbol) is not ExternFunction externFunction)
            {
                throw new BuilderException($"No definition for extern function '{name}' ({symbol}).");
            }

            foreach (var attribute in attributes)
            {
                externFunction.AddAttribute(attribute);
            }

            // Attributes are added first, then the call parameters are resolved on the shared
            // extern definition.
            externFunction.ResolveCallParameters(returnParameter, parameters);
            return externFunction;
        }

        /// <summary>
        /// Searches in the order volatile, retain, classic, input, output, and the first memory
        /// that holds the name wins. This differs from the GetGlobalValues order, where input and
        /// output come before classic. It throws BuilderException if no memory holds the name.
        /// </summary>
        private (Pointer, IMemory) GetGlobalValueInternal(FullyQualifiedName name)
        {
            (Pointer?, IMemory) pair = (GlobalVolatileMemory.GetAllocation(name), GlobalVolatileMemory);
            if (pair.Item1 == null)
            {
                pair = (GlobalRetainMemory.GetAllocation(name), GlobalRetainMemory);
            }

            if (pair.Item1 == null)
            {
                pair = (GlobalClassicMemory.GetAllocation(name), GlobalClassicMemory);
            }

            if (pair.Item1 == null)
            {
                pair = (InputMemory.GetAllocation(name), InputMemory);
            }

            if (pair.Item1 == null)
            {
                pair = (OutputMemory.GetAllocation(name), OutputMemory);
            }

            if (pair.Item1 == null)
            {
                throw new BuilderException($"Value {name} not in globalValues");
            }

            return pair;
        }

        [NotNull]
        private IMC7PlusValue Allocate([NotNull] string name, GlobalMemoryArea area, Offset offset,
                                       [NotNull] IMC7plusType type)
        {
            // No initializer is ever passed here; SetVariableInitializer can add one later.
            Pointer pointer;
            switch (area)
            {
                case GlobalMemoryArea.Input:
                    pointer = InputMemory.Allocate(name, type, offset, null);
                    break;
                case GlobalMemoryArea.Output:
                    pointer = OutputMemory.Allocate(name, type, offset, null);
                    break;
                case GlobalMemoryArea.Classic:
                    pointer = GlobalClassicMemory.Allocate(name, type, offset, null);
                    break;
                default:
                    throw new BuilderException($"Unsupported global memory area {area}");
            }

            return pointer;
        }

        private static LinkerSymbol CreateLinkerSymbol(FullyQualifiedName fullyQualifiedName,
                                                       [CanBeNull] IEnumerable<Parameter> parameters)
        {
            // Copies the parameters into a read-only list, while a null sequence stays null;
            // MangleFunction takes the name by ref.
            IReadOnlyCollection<Parameter>? asReadOnlyList = parameters?.ToList().AsReadOnly();
            return Mangling.MangleFunction(ref fullyQualifiedName, asReadOnlyList);
        }

        [NotNull]
        private static PointerFactory CreatePointerFactory(Area area)
        {
            // Ignores the first delegate argument and builds a pointer at the given offset within
            // the captured area, carrying the type and bit size.
            return (_, type, offset, bitSize) => new Pointer(new Address(area, offset), type, bitSize);
        }
    }
}
