/*
 * Defines the metadata a compiled library carries as a JSON resource, namely its ABI version and
 * language level. The reader and writer map each property to a JSON key spelled like the property
 * name. The builder opens this resource by ResourceName in each library and compares the parsed
 * AbiVersion with its own before importing functions.
 */
using System;
using System.IO;
using System.Text.Json;
using JetBrains.Annotations;
using SemanticVersioning;
using Version = SemanticVersioning.Version;

namespace AX.Target.MC7plus
{
    [PublicAPI]
    public struct MC7plusTargetMeta
    {
        public const string ResourceName = "target-meta-mc7p.json";

        [NotNull]
        public Version AbiVersion { get; set; }

        public int LanguageLevel { get; set; }
    }

    [PublicAPI]
    public static class MC7plusTargetMetaReader
    {
        public static MC7plusTargetMeta Read(
            [NotNull] Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Malformed JSON, a missing property, a non-string AbiVersion or an unparsable version
            // string all surface as exceptions. The builder calls this outside its try block, so
            // they are not wrapped in BuilderException.
            using (var doc = JsonDocument.Parse(stream))
            {
                var root = doc.RootElement;
                return new MC7plusTargetMeta
                {
                    AbiVersion = Version.Parse(root.GetProperty(nameof(MC7plusTargetMeta.AbiVersion)).GetString()),
                    LanguageLevel =
                        root.GetProperty(nameof(MC7plusTargetMeta.LanguageLevel)).GetInt32(),
                };
            }
        }
    }

    static class MC7plusTargetMetaWriter
    {
        public static void Write(MC7plusTargetMeta meta, [NotNull] Stream stream)
        {
            // Disposing the writer flushes the JSON into the stream but leaves the stream open for
            // the caller.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString(nameof(meta.AbiVersion), meta.AbiVersion.ToString());
                writer.WriteNumber(nameof(meta.LanguageLevel), meta.LanguageLevel);
                writer.WriteEndObject();
            }
        }
    }
}
