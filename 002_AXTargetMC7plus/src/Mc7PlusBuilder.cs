/*
 * Builds modules for the MC7plus target and chooses between library output and loadable output
 * from BuilderParams.CompileToLib. The constructor creates one set of descriptor memory, type
 * system, definitions table, intrinsics and debug context. AddModule hands these same instances,
 * together with the chosen writer factory, to each module. Before each module is created, every
 * configured library has its ABI metadata checked and its functions read into the shared
 * definitions table, so that modules can resolve calls into those libraries.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using AX.Target.Builder.Itf;
using AX.MC7plus.BinaryExchange;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Reader.Library;
using AX.Target.MC7plus.Writer;
using AX.Target.MC7plus.Writer.Library;
using AX.Target.MC7plus.Writer.Loadable;
using Siemens.Simatic.Lang.PlusOptimizer.Interop;
using Version = SemanticVersioning.Version;

namespace AX.Target.MC7plus
{
    public class Mc7PlusBuilder : IBuilder
    {
        [NotNull] private BuilderParams BuilderParams { get; }
        [NotNull] private IWriterFactory WriterFactory { get; }
        [NotNull] private IFactory Mc7PlusFactory { get; }
        [NotNull] private ProtoDebugContext DebugContext { get; }
        [NotNull] private DescriptorMemory DescriptorMemory { get; }
        [NotNull] private IMC7plusTypeSystem TypeSystem { get; }
        [NotNull] private DefinitionsTable DefinitionsTable { get; }
        [NotNull] private Intrinsics Intrinsics { get; }
        public Version AbiVersion { get; } = CurrentAbiVersion;
        /// <summary>
        /// This is a mutable static field that each instance copies into AbiVersion when it is
        /// constructed, so changing it affects only builders created later.
        /// </summary>
        public static Version CurrentAbiVersion = new Version(2, 2, 0);
        public Mc7PlusBuilder([NotNull] IStreamFactory streamFactory, [CanBeNull] BuilderParams builderParams = null)
        {
            if (streamFactory == null)
            {
                throw new ArgumentNullException(nameof(streamFactory));
            }

            // A null builderParams falls back to defaults, so later code can read settings without
            // null checks.
            BuilderParams = builderParams ?? new BuilderParams();
            Mc7PlusFactory = new Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus.Factory();
            var optimizerFactory = new MC7PlusOptimizerFactory();
            var blockNumberProvider = new BlockNumberProvider();
            DebugContext = new ProtoDebugContext();
            DescriptorMemory = new DescriptorMemory(new ExternMemory());
            TypeSystem = new MC7plusTypeSystem(DescriptorMemory, BuilderParams.TargetParameters);
            DefinitionsTable = new DefinitionsTable();
            Intrinsics = new Intrinsics(TypeSystem);

            if (BuilderParams.CompileToLib)
            {
                WriterFactory =
                    new LibraryWriterFactory(streamFactory, Mc7PlusFactory, optimizerFactory, DebugContext, BuilderParams);
            }
            else
            {
                CsiFactory? csiFactory = null;
                // The CSI factory is created and initialized only when a PLC target is set; with
                // PlcTarget.None, the loadable writer factory receives null.
                if (BuilderParams.PlcTarget != PlcTarget.None)
                {
                    csiFactory = new CsiFactory(Mc7PlusFactory);
                    csiFactory.Initialize(new Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus.KeyKeeper(), BuilderParams.PlcTarget, BuilderParams.SimaticKeyOverride);
                }

                // Intrinsic extern functions are registered only for loadable output; a library
                // build leaves them out of the definitions table.
                DefinitionsTable.AddDefinitions(Intrinsics.GetExternFunctions());
                WriterFactory = new LoadableWriterFactory(DefinitionsTable, blockNumberProvider, streamFactory,
                    Mc7PlusFactory, optimizerFactory, csiFactory, DebugContext, BuilderParams);
            }
        }
        public IModule AddModule(in FullyQualifiedName name)
        {
            // This runs on every call, so with several modules each library is checked and read
            // again, and its functions are added to the same table again.
            PopulateExternDeclarationsFromLibraries();

            var protoDebugInfoBuilder = new ProtoDebugInfoBuilder(DebugContext, BuilderParams);
            var module = new Module(name, WriterFactory, TypeSystem, DefinitionsTable, DescriptorMemory,
                protoDebugInfoBuilder, Intrinsics);
            // The debug info builder and the module refer to each other, so the builder is created
            // first and linked to the module afterwards.
            protoDebugInfoBuilder.SetModule(module);
            return module;
        }
        private void PopulateExternDeclarationsFromLibraries()
        {
            foreach (var library in BuilderParams.Libraries)
            {
                CheckAbiVersion(library);

                // Only reading and adding functions is wrapped here; failures from CheckAbiVersion
                // above propagate unchanged.
                try
                {
                    var functions = LibraryFunctionReader.ReadFunctions(library);
                    DefinitionsTable.AddDefinitions(functions);
                }
                catch (Exception innerException)
                {
                    throw new BuilderException($"Couldn't read from library '{library}'.", innerException);
                }
            }
        }

        private void CheckAbiVersion([NotNull] ILibrary library)
        {
            Version libraryVersion;

            using var metaStream = library.OpenResource(MC7plusTargetMeta.ResourceName);
            if (metaStream == null)
            {
                // Missing meta in library assumes v1.0.0
                libraryVersion = new Version(1, 0, 0);
            }
            else
            {
                var meta = MC7plusTargetMetaReader.Read(metaStream);
                libraryVersion = meta.AbiVersion;
            }

            // Only a higher major version is rejected. Against ABI 2.2.0, a library at 3.0.0
            // throws, while 2.9.0, 1.0.0 and a library with no meta resource are all accepted.
            if (libraryVersion.Major > AbiVersion.Major)
            {
                throw new BuilderException(
                    $"ABI version '{libraryVersion}' of library '{library.Name}' is incompatible with this ABI version '{AbiVersion}'.");
            }
        }

        public string TargetId => "mc7p";
    }
}
