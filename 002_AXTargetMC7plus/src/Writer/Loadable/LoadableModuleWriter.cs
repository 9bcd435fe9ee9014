/*
 * Turns a compiled module into loadable blocks and writes them, with target metadata, to two
 * output streams. Write first collects linker symbols and gives every function a block number: an
 * OB number if it has scheduling or a task configuration, otherwise a number of its own block
 * type. It then builds the vtables DB, the global variables DB and one DB per function with
 * statics, and writes each of them. Writing a DB links its reference initializers to DB numbers.
 * After that the function blocks are written under the numbers allocated earlier. OverloadCount is
 * state shared across one Write call; it gives every block name a running counter suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AX.Simatic.Loadable;
using AX.Simatic.Loadable.Format;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using BlockType = AX.Target.MC7plus.Builder.BlockType;

namespace AX.Target.MC7plus.Writer.Loadable
{
    /// <summary>
    /// Single-use per module call: all per-module state lives in OverloadCount, which Write resets
    /// on entry.
    /// </summary>
    internal class LoadableModuleWriter : IModuleWriter
    {
        [NotNull] private IBlockNumberProvider BlockNumberProvider { get; }
        [NotNull] private ILoadableWriterFactory LoadableWriterFactory { get; }
        [NotNull] private IStreamFactory StreamFactory { get; }
        [NotNull] private BuilderParams BuilderParams { get; }
        [NotNull] private IDictionary<FullyQualifiedName, int> OverloadCount { get; } = new Dictionary<FullyQualifiedName, int>();
        
        public LoadableModuleWriter( [NotNull] IBlockNumberProvider blockNumberProvider, [NotNull] ILoadableWriterFactory loadableWriterFactory, [NotNull] IStreamFactory streamFactory, [NotNull] BuilderParams builderParams)
        {
            BlockNumberProvider = blockNumberProvider;
            LoadableWriterFactory = loadableWriterFactory;
            StreamFactory = streamFactory;
            BuilderParams = builderParams;
        }

        public void Write(IMC7plusModule module)
        {
            // Without this reset, a second module would continue the counters, and its first "Foo"
            // would be named "Foo@2" instead of "Foo@1".
            OverloadCount.Clear();

            var definitionsTable = module.DefinitionsTable;

            // The same symbol sequence is walked twice: once to allocate numbers and once to write
            // functions, so each function's number exists before its block is written.
            var symbols = LinkerSymbolCollector.CollectLinkerSymbols(module, BuilderParams);

            // Function numbers must be allocated before CreateVTablesDB, because vtable slots are
            // filled by looking up each virtual function's block number.
            var listOfObs = AllocateBlockNumbers(definitionsTable, symbols);

            var blocks = new List<(Block block, int languageLevel)>();

            var vTablesDB = CreateVTablesDB(module);
            // Each DB is written right after it is created, and writing it links its reference
            // initializers to DB numbers.
            var vTablesDBLoadable = WriteDatablock(vTablesDB, definitionsTable);
            // Data blocks report language level 0, so only function blocks can raise the level
            // written into the metadata.
            blocks.Add(( block: vTablesDBLoadable, languageLevel: 0 ));

            var globalVariablesDB = CreateGlobalVariablesDB(module, listOfObs);
            var globalVariablesDBLoadable = WriteDatablock(globalVariablesDB, definitionsTable);
            blocks.Add(( block: globalVariablesDBLoadable, languageLevel: 0 ));

            foreach (var dataBlock in CreateFunctionStaticDBs(module))
            {
                var dbLoadable = WriteDatablock(dataBlock, definitionsTable);
                blocks.Add(( block: dbLoadable, languageLevel: 0 ));
            }

            // WriteFunctions yields lazily, so the functions are actually linked and written while
            // AddRange enumerates them.
            var funcBlocks = WriteFunctions(definitionsTable, symbols);
            blocks.AddRange(funcBlocks);

            // write target metadata
            using (var metaFileStream = StreamFactory.Create("target-meta-mc7p.json"))
            {
                // The list always holds at least the vtables and global DBs, so Max never runs on
                // an empty sequence.
                int maxLanguageLevel = blocks.Max(b => b.languageLevel);
                MC7plusTargetMetaWriter.Write(new MC7plusTargetMeta {AbiVersion = Mc7PlusBuilder.CurrentAbiVersion, LanguageLevel = maxLanguageLevel}, metaFileStream);

                var debugSymbols = WriteDebugSymbols(module);

                // The final set keeps the order in which blocks were added: DBs first, then
                // functions in symbol order.
                var loadable = new LoadableSet(
                        blocks: blocks.Select(b => b.block).ToList(), 
                        debugSymbols: debugSymbols,
                        producerAssemblyVersion: new ProducerAssemblyVersion("MC7plusTarget", null)
                );

                // The loadable stream is opened and written while the metadata stream is still
                // open, inside the same using scope.
                using (var outputStream = StreamFactory.Create("loadable.json"))
                {
                    SimaticLoadableWriter.Write(outputStream, loadable);
                }
            }
        }

        [NotNull]
        private DataBlock CreateGlobalVariablesDB(
            [NotNull] IMC7plusModule module,
            [NotNull] List<(IMC7plusFunction f, uint obNumber)> listOfObs
        )
        {
            var db = CreateDataBlock("TGlobalVariablesDB", module);

            // Each global allocation is copied by its qualified name as a string, with the same
            // type and initializer; volatile allocations go to volatile memory and retain
            // allocations to retain memory.
            foreach (var (fqn, pointer, initializer) in module.GlobalVolatileMemory.GetAllocationsWithInitializers())
            {
                db.VolatileMemory.Allocate(fqn.ToString(), pointer.Type, initializer);
            }

            foreach (var (fqn, pointer, initializer) in module.GlobalRetainMemory.GetAllocationsWithInitializers())
            {
                db.RetainMemory.Allocate(fqn.ToString(), pointer.Type, initializer);
            }

            // Writes the OB numbers of task-configured functions into the memory that holds their
            // task address, before this DB is returned for writing.
            SetObNumbersToTasks(module.DefinitionsTable, listOfObs);
            
            return db;
        }

        [NotNull, ItemNotNull]
        private IEnumerable<DataBlock> CreateFunctionStaticDBs([NotNull] IMC7plusModule module)
        {
            foreach (var function in module.Functions)
            {
                // Extern functions never get a static DB.
                if (function is ExternFunction) continue;

                // Lazy creation means a DB is made only for a function with at least one static or
                // retain allocation. Only then is a DB number allocated and a definition
                // registered. A function with no such allocations yields nothing.
                var dataBlockLazy = new Lazy<DataBlock>(() => CreateDataBlock($"{function.Name}_DB", module));

                foreach (var (fqn, pointer, initializer) in function.StaticMemory.GetAllocationsWithInitializers())
                {
                    dataBlockLazy.Value.VolatileMemory.Allocate(fqn.ToString(), pointer.Type, initializer);
                }

                foreach (var (fqn, pointer, initializer) in function.RetainMemory.GetAllocationsWithInitializers())
                {
                    dataBlockLazy.Value.RetainMemory.Allocate(fqn.ToString(), pointer.Type, initializer);
                }

                // For example, a function with one retain variable and no statics still gets
                // "<name>_DB", with an empty volatile memory.
                if (dataBlockLazy.IsValueCreated)
                {
                    yield return dataBlockLazy.Value;
                }
            }
        }

        private static void SetObNumbersToTasks([NotNull] IDefinitionsTable definitionsTable, [NotNull] List<(IMC7plusFunction f, uint obNumber)> listOfObs)
        {
            foreach (var (f, obNumber) in listOfObs)
            {
                // The function's local name must resolve to a LinkableAllocation, or the cast
                // throws. Its address gives the owning DB symbol and the byte offset to patch.
                var blockWithAddress = (LinkableAllocation) definitionsTable.GetDefinition((LinkerSymbol) f.Name.LocalName);
                var addr = blockWithAddress.Allocation.Address;

                var dataBlock = (DataBlock) definitionsTable.GetDefinition(addr.Symbol.Value);

                // GetBytes(uint) gives four bytes in host byte order; OB 123 on a little-endian
                // host becomes 7B 00 00 00 at that offset.
                var bytes = BitConverter.GetBytes(obNumber);
                dataBlock.VolatileMemory.SetInitializer(addr.Offset, new ScalarInitializer(bytes));
            }
        }
        
        [NotNull]
        private DataBlock CreateVTablesDB([NotNull] IMC7plusModule module)
        {
            // The DB is filled in three passes: class descriptors, then interface descriptors,
            // then interface tables.
            var db = CreateDataBlock("VTablesDB", module);

            IMemory memory = db.VolatileMemory;

            var descriptorMemory = module.DescriptorMemory;

            var typeSystem = module.TypeSystem;

            foreach (var (fqn, pointer) in descriptorMemory.GetClassDescriptorInstances())
            {
                var descriptorInstanceType = (MC7plusClassDescriptor) pointer.Type;
                var vtableInstanceInitializer = CreateVTableInstanceInitializer(descriptorInstanceType.VTable);

                // Only the vtable member gets an explicit initializer here; the type system builds
                // the rest of the descriptor from its defaults.
                var descriptorInstanceInitializer = typeSystem.CreateStructuredTypeInitializer(descriptorInstanceType, new (FullyQualifiedName, IInitializer)[] {(descriptorInstanceType.VTableMember.FullyQualifiedName, vtableInstanceInitializer)});

                memory.Allocate(fqn, pointer.Type, (IMemoryInitializer) descriptorInstanceInitializer);
            }

            foreach (var (fqn, instanceData) in descriptorMemory.GetInterfaceDescriptorInstances())
            {
                var classDescriptorPtr = instanceData.ClassDescriptorInstance;
                var interfaceDescriptorInstanceType = instanceData.Descriptor;

                var vtableInstanceInitializer = CreateVTableInstanceInitializer(instanceData.VTable);

                // An interface descriptor points to its class descriptor through a
                // ReferenceInitializer, which is resolved to a DB number when this DB is written.
                var descriptorInstanceInitializer = typeSystem.CreateStructuredTypeInitializer(
                    interfaceDescriptorInstanceType,
                    new (FullyQualifiedName, IInitializer)[] {
                        (instanceData.Descriptor.ClassDescriptorMember.FullyQualifiedName, new ReferenceInitializer(classDescriptorPtr)), 
                        (instanceData.Descriptor.VTableMember.FullyQualifiedName, vtableInstanceInitializer)
                    }
                );

                memory.Allocate(fqn, interfaceDescriptorInstanceType, (IMemoryInitializer) descriptorInstanceInitializer);
            }

            foreach (var (fqn, pointer) in descriptorMemory.GetInterfaceTableInstances())
            {
                // Keep interface table zero initialized, since this field is modified by the runtime.
                memory.Allocate(fqn, pointer.Type, (IMemoryInitializer) null);
            }

            return db;
        }
        
        [NotNull]
        private IMemoryInitializer CreateVTableInstanceInitializer([NotNull] VTableType vTableType)
        {
            // Slot i holds the block number of VirtualFunctions[i], so the array order is the
            // dispatch order.
            var values = new ScalarInitializer[vTableType.VirtualFunctions.Count];
            for (int i = 0; i < vTableType.VirtualFunctions.Count; i++)
            {
                var function = vTableType.VirtualFunctions[i];
                var bn = BlockNumberProvider.GetBlockNumber(function.BlockType, function.Symbol);
                // Each slot is 16 bits; the cast keeps only the low 16 bits, so block number 30
                // becomes 1E 00 on a little-endian host.
                values[i] = new ScalarInitializer(BitConverter.GetBytes((ushort) bn));
            }

            return new ArrayInitializer(vTableType, values);
        }

        [NotNull]
        private IEnumerable<(Block block, int languageLevel)> WriteFunctions([NotNull] IDefinitionsTable definitionsTable, [NotNull] IEnumerable<LinkerSymbol> symbols)
        {
            foreach (var symbol in symbols)
            {
                // Only function definitions are expected among the symbols; anything else stops
                // the build with a BuilderException.
                var definition = definitionsTable.GetDefinition(symbol);

                switch (definition)
                {
                    case IMC7plusFunction function:
                    {
                        var (codeBlock, languageLevel) = WriteFunction(function, definitionsTable);
                        yield return (block: codeBlock, languageLevel: languageLevel);
                        break;
                    }
                    default:
                        throw new BuilderException($"Unknown definition kind '{definition.GetType()}' of symbol '{symbol}'.");
                }
            }
        }

        [NotNull]
        private List<(IMC7plusFunction f, uint obNumber)> AllocateBlockNumbers(
            [NotNull] IDefinitionsTable definitionsTable,
            [NotNull] IEnumerable<LinkerSymbol> symbols
        )
        {
            var listOfObs = new List<(IMC7plusFunction f, uint obNumber)>();
            foreach (var symbol in symbols)
            {
                var definition = definitionsTable.GetDefinition(symbol);

                switch (definition)
                {
                    case IMC7plusFunction function:
                    {
                        // A function with scheduling, a task configuration or both gets an OB
                        // number. Only those with a task configuration are recorded, for the later
                        // patch in SetObNumbersToTasks.
                        if (function.Scheduling != null || function.TaskConfiguration != null)
                        {
                            var obNumber = BlockNumberProvider.AllocateNextBlockNumber(BlockType.OB, symbol);

                            if (function.TaskConfiguration != null)
                            {
                                listOfObs.Add((function, obNumber));
                            }
                        }
                        else
                        {
                            // Every other function is numbered under its own BlockType.
                            BlockNumberProvider.AllocateNextBlockNumber(function.BlockType, symbol);
                        }

                        break;
                    }
                    default:
                        // A null definition also lands here, and the message then shows an empty
                        // type.
                        throw new BuilderException($"Unknown definition kind '{definition?.GetType()}' of symbol '{symbol}'.");
                }
            }

            return listOfObs;
        }

        private (CodeBlock block, int languageLevel) WriteFunction([NotNull] IMC7plusFunction function, [NotNull] IDefinitionsTable definitionsTable)
        {
            // Extern memory is linked first, so any unresolved extern reference stops the build
            // before any block is written.
            LinkExternMemory(function, definitionsTable);

            if (!( function is ExternFunction ))
            {
                // Extern functions have no local memory links to resolve.
                LinkReferenceInitializers(function.LocalMemory, definitionsTable);
            }

            // Scheduling is checked before TaskConfiguration, the same precedence
            // WriteEntryFunction uses to pick the OB writer.
            if (function.Scheduling != null)
            {
                return WriteEntryFunction(function);
            }

            if (function.TaskConfiguration != null)
            {
                return WriteEntryFunction(function);
            }

            return WriteDefaultFunction(function);
        }

        private (CodeBlock block, int languageLevel) WriteEntryFunction([NotNull] IMC7plusFunction function)
        {
            uint blockNumber = BlockNumberProvider.GetBlockNumber(BlockType.OB, function.Symbol);
            ICodeBlockWriter obWriter;
            if (function.Scheduling != null)
            {
                obWriter = LoadableWriterFactory.CreateOBWriter(function.Scheduling.Value);
            }
            else
            {
                obWriter = LoadableWriterFactory.CreateOBWriter(function.TaskConfiguration);
            }

            // For example, the first "Main" with OB number 1 becomes "Main@1_OB1".
            var blockName = $"{GetUniqueName(function.Name)}_OB{blockNumber}";
            return (obWriter.Write(function, blockNumber, blockName));
        }

        private (CodeBlock block, int languageLevel) WriteDefaultFunction([NotNull] IMC7plusFunction function)
        {
            uint blockNumber = BlockNumberProvider.GetBlockNumber(BlockType.FC, function.Symbol);

            var writer = LoadableWriterFactory.CreateCodeBlockWriter();
            var functionFqn = function.Name.ToString();
            // The name is cut to at most 90 characters before the suffix. Two long names that
            // share their first 90 characters therefore count against the same key and become @1
            // and @2.
            var truncFunctionFqn = functionFqn.Substring(0, Math.Min(functionFqn.Length, 90));
            var blockName = $"{GetUniqueName((FullyQualifiedName)truncFunctionFqn)}_FC{blockNumber}";

            return (writer.Write(function, blockNumber, blockName));
        }

        [NotNull]
        private Block WriteDatablock([NotNull] DataBlock dataBlock, [NotNull] IDefinitionsTable definitionsTable)
        {
            LinkReferenceInitializers(dataBlock.VolatileMemory, definitionsTable);
            LinkReferenceInitializers(dataBlock.RetainMemory, definitionsTable);

            // The DB number is looked up by the block's name used as a linker symbol.
            uint blockNumber = BlockNumberProvider.GetBlockNumber(BlockType.DB, (LinkerSymbol)dataBlock.Name.ToString());
            return LoadableWriterFactory.CreateDBWriter().Write(dataBlock, blockNumber);
        }

        [NotNull]
        private DebugSymbols WriteDebugSymbols([NotNull] IMC7plusModule module)
        {
            return LoadableWriterFactory.CreateDebugInfoWriter().WriteDebugInfo(module);
        }

        private string GetUniqueName(in FullyQualifiedName fqn)
        {
            // The first use of a name yields 1, and each later use yields one more.
            if (OverloadCount.TryGetValue(fqn, out var count))
            {
                count += 1;
                OverloadCount[fqn] = count;
            }
            else
            {
                count = 1;
                OverloadCount[fqn] = count;
            }

            // For example, the third call with "A.B" returns "A.B@3".
            return $"{fqn}@{count}";
        }
        
        private void LinkReferenceInitializers([NotNull] IMemory memory, [NotNull] IDefinitionsTable definitionsTable)
        {
            // Only the initializer values are walked. Composite initializers are searched
            // recursively, while a ReferenceInitializer is linked rather than descended into.
            LinkReferenceInitializersRecursive(memory.GetInitializers().Select(i => i.Item2));

            void LinkReferenceInitializersRecursive(IEnumerable<IMemoryInitializer> initializers)
            {
                foreach (var initializer in initializers)
                {
                    if (initializer is ReferenceInitializer referenceInitializer)
                    {
                        // An extern pointer is first bound to its LinkableAllocation. If the
                        // symbol does not resolve to one, that initializer is skipped and gets no
                        // DB number.
                        if (referenceInitializer.Reference.IsPointerToExtern)
                        {
                            if (!( definitionsTable.GetDefinition(referenceInitializer.Symbol) is LinkableAllocation externBlock )) continue;

                            referenceInitializer.LinkSymbol(externBlock);
                        }

                        // Every reference that reaches this point is then bound to the DB number
                        // allocated for its symbol.
                        uint dbNumber = BlockNumberProvider.GetBlockNumber(BlockType.DB, referenceInitializer.Symbol);
                        referenceInitializer.LinkSymbol(dbNumber);
                    }
                    else
                    {
                        LinkReferenceInitializersRecursive(initializer.GetContainedInitializers());
                    }
                }
            }
        }

        private static void LinkExternMemory([NotNull] IMC7plusFunction function, [NotNull] IDefinitionsTable definitionsTable)
        {
            var linker = new ExternMemoryLinker(definitionsTable);
            linker.Link(function);
            // Builds one line per callee that is still marked as extern memory after linking; an
            // empty string means all were resolved.
            var errorMsg = function.CalleeList
                                 .Where(e => e.IsExternMemory)
                                 .Aggregate(new System.Text.StringBuilder(), (b, s) => b.AppendLine($"Unresolved extern memory reference '{s.LinkerSymbol}'."))
                                 .ToString();
            if (errorMsg.Length > 0)
            {
                throw new BuilderException(errorMsg);
            }
        }

        [NotNull]
        private DataBlock CreateDataBlock(string name, [NotNull] IMC7plusModule module)
        {
            // A DB number is allocated and the definition registered as soon as the block is
            // created, so DB numbers follow creation order: vtables, globals, then function
            // statics.
            var dataBlock = new DataBlock((FullyQualifiedName)name, module.DefinitionsTable);
            BlockNumberProvider.AllocateNextBlockNumber(BlockType.DB, dataBlock.Symbol);
            module.DefinitionsTable.AddDefinition(dataBlock);
            return dataBlock;
        }
    }
}
