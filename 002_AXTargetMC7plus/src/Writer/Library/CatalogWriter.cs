/*
 * Writes the library catalog as one JSON object in the stream "catalog.json", with one property
 * per dictionary entry: the linker symbol text maps to the output name passed in.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library
{
	internal class CatalogWriter:ICatalogWriter
	{
		[NotNull]
		private IStreamFactory StreamFactory { get; }

		public CatalogWriter( [NotNull] IStreamFactory streamFactory )
		{
			StreamFactory = streamFactory;
		}

		public void Write( IDictionary<LinkerSymbol, string> entries )
		{
			using Stream outStream = StreamFactory.Create( "catalog.json" );
			// Declared after the stream, so it is disposed, and its JSON flushed, before the
			// stream closes.
			using var jsonWriter = new Utf8JsonWriter( outStream );

			jsonWriter.WriteStartObject();

			foreach ( KeyValuePair<LinkerSymbol, string> entry in entries )
			{
				jsonWriter.WriteString( entry.Key.Text, entry.Value );
			}

			jsonWriter.WriteEndObject();
		}
	}
}
