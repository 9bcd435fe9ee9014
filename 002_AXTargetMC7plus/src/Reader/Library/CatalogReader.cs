/*
 * Parses a JSON object whose property names are linker symbols and whose string values name
 * library resources, and returns that mapping as a dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Reader.Library
{
    internal static class CatalogReader
    {
        [NotNull]
        public static IDictionary<LinkerSymbol, string> Read([NotNull] Stream stream)
        {
            using var jsonDoc = JsonDocument.Parse(stream);
            var catalog = new Dictionary<LinkerSymbol, string>();
            foreach (var property in jsonDoc.RootElement.EnumerateObject())
            {
                // When a name appears twice, the later entry overwrites the earlier one, so the
                // last one wins.
                catalog[new LinkerSymbol(property.Name)] = property.Value.GetString();
            }

            return catalog;
        }
    }
}
