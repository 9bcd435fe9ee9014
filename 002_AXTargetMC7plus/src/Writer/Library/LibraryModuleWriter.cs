/*
 * Writes a whole module as a library. Every linker symbol collected with CompileToLib set is
 * resolved in the definitions table, and each MC7plus function gets its own file. The catalog,
 * debug info and target metadata are written after that. Catalog and FunctionOverloads are
 * instance state filled while functions are written, so the catalog can only be written after all
 * functions. The largest language level reported by the function writers goes into the target
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library
{
	internal class LibraryModuleWriter:IModuleWriter
	{
		[NotNull]
		private ILibraryWriterFactory WriterFactory { get; }

		[NotNull]
		private IDictionary<LinkerSymbol, string> Catalog { get; } =
			new Dictionary<LinkerSymbol, string>();

		[NotNull]
		private IStreamFactory StreamFactory { get; }

		[NotNull]
		private IDictionary<FullyQualifiedName, int> FunctionOverloads { get; } =
			new Dictionary<FullyQualifiedName, int>();

		public LibraryModuleWriter(
			[NotNull] ILibraryWriterFactory writerFactory,
			[NotNull] IStreamFactory streamFactory )
		{
			WriterFactory = writerFactory;
			StreamFactory = streamFactory;
		}

		public void Write( IMC7plusModule module )
		{
			// A fresh BuilderParams with only CompileToLib set drives symbol collection.
			IEnumerable<LinkerSymbol> symbols = LinkerSymbolCollector
				.CollectLinkerSymbols( module,
					new BuilderParams
					{
						CompileToLib = true,
					} );

			int maxUsedLanguageLevel = ResolveAndWriteDefinitions( module.DefinitionsTable,
				symbols );

			WriteCatalog();
			WriteDebugInfo( module );
			WriteTargetMeta( maxUsedLanguageLevel );
		}

		private int ResolveAndWriteDefinitions(
			[NotNull] IDefinitionsTable definitionsTable,
			[NotNull] IEnumerable<LinkerSymbol> symbols )
		{
			// Starts at 1, so a module without writable functions still reports level 1; two
			// functions at levels 2 and 3 give 3.
			int maxUsedLanguageLevel = 1;

			foreach ( LinkerSymbol symbol in symbols )
			{
				IDefinition definition =
					definitionsTable.GetDefinition( symbol );

				switch ( definition )
				{
					// Extern functions are matched first and produce no file, so an ExternFunction
					// that is also an IMC7plusFunction is skipped. Definitions of any other kind
					// are ignored as well.
					case ExternFunction _:
						break;

					case IMC7plusFunction f:
					{
						int usedLanguageLevel = WriteFunction( f );
						maxUsedLanguageLevel = Math.Max( maxUsedLanguageLevel,
							usedLanguageLevel );

						break;
					}
				}
			}

			return maxUsedLanguageLevel;
		}

		private int WriteFunction( [NotNull] IMC7plusFunction function )
		{
			(string outputName, int usedLanguageLevel ) = WriterFactory
				.CreateFunctionWriter()
				.Write( function, GetOverload );

			// A later function with the same symbol text replaces the earlier catalog entry.
			Catalog[(LinkerSymbol)function.Symbol.ToString()] = outputName;

			return usedLanguageLevel;
		}

		/// <summary>
		/// Counts requests per name: the first call for a name returns 0, the next 1, and so on.
		/// FunctionWriter turns these counts into file suffixes.
		/// </summary>
		private int GetOverload( FullyQualifiedName name )
		{
			if ( !FunctionOverloads.TryGetValue( name, out int overload ) )
			{
				overload = -1;
			}

			overload++;
			FunctionOverloads[name] = overload;

			return overload;
		}

		private void WriteCatalog()
		{
			WriterFactory.CreateCatalogWriter()
				.Write( Catalog );
		}

		private void WriteTargetMeta( int maxUsedLanguageLevel )
		{
			using var outFile = StreamFactory.Create( "target-meta-mc7p.json" );

			MC7plusTargetMetaWriter.Write( new MC7plusTargetMeta
				{
					AbiVersion = Mc7PlusBuilder.CurrentAbiVersion,
					LanguageLevel = maxUsedLanguageLevel,
				},
				outFile );
		}

		private void WriteDebugInfo( [NotNull] IMC7plusModule module )
		{
			WriterFactory
				.CreateDebugInfoWriter()
				.WriteDebugInfo( module );
		}
	}
}
