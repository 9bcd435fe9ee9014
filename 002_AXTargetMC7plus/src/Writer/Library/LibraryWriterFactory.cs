/*
 * Builds the writers used for library output and passes each one the shared stream factory and the
 * code generation services it needs. The module writer receives the factory itself, so it can
 * create a function writer per function and then the catalog and debug info writers.
 */
using AX.Target.MC7plus.Builder.DebugInfoProto;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer;

namespace AX.Target.MC7plus.Writer.Library
{
	internal class LibraryWriterFactory:ILibraryWriterFactory
	{
		[NotNull]
		private IStreamFactory StreamFactory { get; }

		[NotNull]
		private IFactory Mc7PlusFactory { get; }

		[NotNull]
		private IMC7PlusOptimizerFactory OptimizerFactory { get; }

		[NotNull]
		private ProtoDebugContext DebugContext { get; }

		[NotNull]
		private BuilderParams BuilderParams { get; }

		public LibraryWriterFactory(
			[NotNull] IStreamFactory streamFactory,
			[NotNull] IFactory mc7PlusFactory,
			[NotNull] IMC7PlusOptimizerFactory optimizerFactory,
			[NotNull] ProtoDebugContext debugContext,
			[NotNull] BuilderParams builderParams )
		{
			StreamFactory = streamFactory;
			Mc7PlusFactory = mc7PlusFactory;
			OptimizerFactory = optimizerFactory;
			DebugContext = debugContext;
			BuilderParams = builderParams;
		}

		public IModuleWriter CreateModuleWriter()
		{
			return new LibraryModuleWriter( this, StreamFactory );
		}

		public IFunctionWriter CreateFunctionWriter()
		{
			// No init vector delegate is passed, so each function writer falls back to its
			// default.
			return new FunctionWriter( StreamFactory, Mc7PlusFactory,
				OptimizerFactory, BuilderParams );
		}

		public ICatalogWriter CreateCatalogWriter()
		{
			return new CatalogWriter( StreamFactory );
		}

		public IDebugInfoWriter CreateDebugInfoWriter()
		{
			// The definitions table and block number provider arguments are null here.
			return new DebugInfoWriter( null, null, StreamFactory,
				BuilderParams, DebugContext );
		}
	}
}
