/*
 * Builds the writers used for loadable output from one shared set of services. When
 * BuilderParams.DumpMemoryLayout is set, code block and data block writers are wrapped in dump
 * decorators. Each decorator writes a memory-layout dump and then delegates to the wrapped writer,
 * returning its result unchanged. Organization block writers wrap a fresh code block writer, dump
 * decorator included, and add either scheduling or a task configuration. The module writer
 * receives this factory, so it can request the other writers as it needs them.
 */
using System.Diagnostics.CodeAnalysis;
using AX.Simatic.Loadable.Format;
using AX.Simatic.Loadable.Format.EventTypes;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer;

namespace AX.Target.MC7plus.Writer.Loadable
{
	internal sealed class LoadableWriterFactory:ILoadableWriterFactory
	{
		[NotNull]
		private IDefinitionsTable DefinitionsTable { get; }

		[NotNull]
		private IBlockNumberProvider BlockNumberProvider { get; }

		[NotNull]
		private IStreamFactory StreamFactory { get; }

		[NotNull]
		private IFactory Mc7PlusFactory { get; }

		[NotNull]
		private IMC7PlusOptimizerFactory OptimizerFactory { get; }

		/// <summary>
		/// May be null; it is passed on to CodeBlockWriter as it is.
		/// </summary>
		[CanBeNull]
		private ICsiFactory CsiFactory { get; }

		[NotNull]
		private ProtoDebugContext DebugContext { get; }

		[NotNull]
		private BuilderParams BuilderParams { get; }

		public LoadableWriterFactory(
			[NotNull] IDefinitionsTable definitionsTable,
			[NotNull] IBlockNumberProvider blockNumberProvider,
			[NotNull] IStreamFactory streamFactory,
			[NotNull] IFactory mc7PlusFactory,
			[NotNull] IMC7PlusOptimizerFactory optimizerFactory,
			[CanBeNull] ICsiFactory csiFactory,
			[NotNull] ProtoDebugContext debugContext,
			[NotNull] BuilderParams builderParams )
		{
			DefinitionsTable = definitionsTable;
			BlockNumberProvider = blockNumberProvider;
			StreamFactory = streamFactory;
			Mc7PlusFactory = mc7PlusFactory;
			OptimizerFactory = optimizerFactory;
			CsiFactory = csiFactory;
			DebugContext = debugContext;
			BuilderParams = builderParams;
		}

		public IModuleWriter CreateModuleWriter()
		{
			return new LoadableModuleWriter(
				BlockNumberProvider,
				this,
				StreamFactory,
				BuilderParams );
		}

		public ICodeBlockWriter CreateOBWriter( TaskConfiguration taskConfiguration )
		{
			// The task configuration constructor leaves scheduling empty, so blocks written
			// through this writer carry an OrganizationBlockConfiguration instead of an event.
			return new OrganizationBlockWriter(
				CreateCodeBlockWriter(),
				taskConfiguration );
		}

		public ICodeBlockWriter CreateCodeBlockWriter()
		{
			// Each call builds a new writer; no writer instance is shared between blocks.
			ICodeBlockWriter codeBlockWriter = new CodeBlockWriter(
				BlockNumberProvider,
				StreamFactory,
				Mc7PlusFactory,
				OptimizerFactory,
				CsiFactory,
				BuilderParams );

			if ( BuilderParams.DumpMemoryLayout )
			{
				// The decorator sits outermost, so the dump is written before the code block
				// itself.
				codeBlockWriter = new DumpFunction( StreamFactory,
					codeBlockWriter );
			}

			return codeBlockWriter;
		}

		public ICodeBlockWriter CreateOBWriter( in Scheduling scheduling )
		{
			return
				new OrganizationBlockWriter(
					CreateCodeBlockWriter(),
					in scheduling );
		}

		public IDataBlockWriter CreateDBWriter()
		{
			IDataBlockWriter dataBlockWriter = new DataBlockWriter();

			if ( BuilderParams.DumpMemoryLayout )
			{
				dataBlockWriter = new DumpDataBlock( StreamFactory,
					dataBlockWriter );
			}

			return dataBlockWriter;
		}

		public IDebugInfoWriter CreateDebugInfoWriter()
		{
			return
				new DebugInfoWriter(
					DefinitionsTable,
					BlockNumberProvider,
					StreamFactory,
					BuilderParams,
					DebugContext );
		}

		/// <summary>
		/// Explicit interface implementation that forwards to the public overload.
		/// </summary>
		ICodeBlockWriter ILoadableWriterFactory.CreateOBWriter( in Scheduling scheduling )
		{
			return CreateOBWriter( in scheduling );
		}

		[ExcludeFromCodeCoverage]
		private sealed class DumpFunction:ICodeBlockWriter
		{
			[NotNull]
			private IStreamFactory Factory { get; }

			[NotNull]
			private ICodeBlockWriter CodeBlockWriter { get; }

			public DumpFunction(
				[NotNull] IStreamFactory factory,
				[NotNull] ICodeBlockWriter codeBlockWriter )
			{
				Factory = factory;
				CodeBlockWriter = codeBlockWriter;
			}

			public ( CodeBlock CodeBlock, int UsedLanguageLevel ) Write(
				IMC7plusFunction function,
				uint number, string outputName )
			{
				// The dump receives the same block number and output name that the wrapped writer
				// gets.
				DumpFunctionWriter.Write(
					Factory,
					function,
					number, outputName );

				return CodeBlockWriter.Write(
					function,
					number,
					outputName );
			}
		}

		[ExcludeFromCodeCoverage]
		private sealed class DumpDataBlock:IDataBlockWriter
		{
			[NotNull]
			private IStreamFactory Factory { get; }

			[NotNull]
			private IDataBlockWriter DataBlockWriter { get; }

			public DumpDataBlock(
				[NotNull] IStreamFactory factory,
				[NotNull] IDataBlockWriter dataBlockWriter )
			{
				Factory = factory;
				DataBlockWriter = dataBlockWriter;
			}

			public AX.Simatic.Loadable.Format.DataBlock Write( DataBlock dataBlock, uint number )
			{
				// The data block number is passed unchanged to both the dump and the wrapped
				// writer.
				DumpDataBlockWriter.Write( Factory, dataBlock, number );

				return
					DataBlockWriter.Write(
						dataBlock,
						number );
			}
		}
	}
}
