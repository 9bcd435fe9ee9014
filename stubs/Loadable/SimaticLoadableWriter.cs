// Stand-in for the outside loadable-format assembly (namespace AX.Simatic.Loadable): the writer of a loadable
// set (loadable.json). The JSON layout is this project's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using AX.Simatic.Loadable.Format;
using AX.Simatic.Loadable.Format.EventTypes;

namespace AX.Simatic.Loadable
{
    /// <summary>
    /// Writes a <see cref="LoadableSet"/> as JSON: producer, debug symbols and every block with all it holds.
    /// Byte arrays are written as base64, enums by name, missing values as null.
    /// </summary>
    public static class SimaticLoadableWriter
    {
        /// <summary>
        /// Writes <paramref name="loadableSet"/> to <paramref name="stream"/> and flushes; the stream stays open.
        /// </summary>
        public static void Write(Stream stream, LoadableSet loadableSet)
        {
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();

            writer.WritePropertyName("producer");
            if (loadableSet.ProducerAssemblyVersion == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteString("name", loadableSet.ProducerAssemblyVersion.Name);
                writer.WriteString("version", loadableSet.ProducerAssemblyVersion.Version);
                writer.WriteEndObject();
            }

            writer.WritePropertyName("debugSymbols");
            if (loadableSet.DebugSymbols == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteString("file", loadableSet.DebugSymbols.FileName);
                WriteBytes(writer, "hash", loadableSet.DebugSymbols.Hash);
                writer.WriteEndObject();
            }

            writer.WriteStartArray("blocks");
            foreach (var block in loadableSet.Blocks)
            {
                WriteBlock(writer, block);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
        }

        private static void WriteBlock(Utf8JsonWriter writer, Block block)
        {
            writer.WriteStartObject();
            writer.WriteString("kind", block switch
            {
                DataBlock _ => "DB",
                OrganizationBlock _ => "OB",
                _ => "FC"
            });
            writer.WriteString("name", block.BlockName);
            writer.WriteNumber("number", block.BlockNumber);

            if (block is DataBlock dataBlock)
            {
                writer.WriteNumber("timestamp", dataBlock.Timestamp);
                writer.WriteStartArray("realms");
                foreach (var realm in dataBlock.Realms)
                {
                    writer.WriteStartObject();
                    writer.WriteString("area", realm.Area.ToString());
                    writer.WriteNumber("length", realm.Length);
                    writer.WriteString("blockSignature", realm.BlockSignature);
                    writer.WriteStartArray("initialValues");
                    foreach (var initialValue in realm.InitialValues)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("offset", initialValue.Offset);
                        WriteBytes(writer, "value", initialValue.Value);
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            if (block is CodeBlock codeBlock)
            {
                writer.WriteString("binaryLocation", codeBlock.BinaryLocation);
                writer.WriteNumber("binaryLength", codeBlock.BinaryLength);
                writer.WriteNumber("timestamp", codeBlock.Timestamp);
                writer.WriteStartArray("callees");
                foreach (var callee in codeBlock.CalleeList ?? Array.Empty<Callee>())
                {
                    writer.WriteStartObject();
                    writer.WriteString("type", callee.BlockType.ToString());
                    writer.WriteNumber("number", callee.BlockNumber);
                    WriteBytes(writer, "signature", callee.Signature);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                WriteBytes(writer, "mac", codeBlock.Mac);
                WriteBytes(writer, "additionalMac", codeBlock.AdditionalMac);
                WriteBytes(writer, "signature", codeBlock.Signature);
                WriteBytes(writer, "optiInfo", codeBlock.OptiInfo);
                WriteBytes(writer, "longConstants", codeBlock.LongConstants);
            }

            if (block is Function function)
            {
                writer.WriteNumber("codeSignature", function.CodeSignature);
            }

            if (block is OrganizationBlock organizationBlock)
            {
                WriteEvent(writer, organizationBlock.Event);
                WriteConfiguration(writer, organizationBlock.Configuration);
            }

            writer.WriteEndObject();
        }

        private static void WriteEvent(Utf8JsonWriter writer, EventBase eventBase)
        {
            writer.WritePropertyName("event");
            switch (eventBase)
            {
                case null:
                    writer.WriteNullValue();
                    return;
                case CyclicInterruptEvent cyclicInterrupt:
                    writer.WriteStartObject();
                    writer.WriteString("type", "CyclicInterrupt");
                    writer.WriteString("interval", cyclicInterrupt.Interval.ToString("c", CultureInfo.InvariantCulture));
                    writer.WriteNumber("priority", cyclicInterrupt.Priority);
                    writer.WriteEndObject();
                    return;
                default:
                    writer.WriteStartObject();
                    writer.WriteString("type", "ProgramCycle");
                    writer.WriteEndObject();
                    return;
            }
        }

        private static void WriteConfiguration(Utf8JsonWriter writer, OrganizationBlockConfiguration configuration)
        {
            writer.WritePropertyName("configuration");
            if (configuration == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString("typeName", configuration.TypeName);
            WriteStrings(writer, "pragmas", configuration.Pragmas);
            writer.WriteStartArray("parameters");
            foreach (var parameter in configuration.Parameters ?? Array.Empty<ConfigurationParameter>())
            {
                writer.WriteStartObject();
                writer.WriteString("name", parameter.Name);
                writer.WriteString("value", parameter.Value);
                WriteStrings(writer, "pragmas", parameter.Pragmas);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        private static void WriteStrings(Utf8JsonWriter writer, string name, IEnumerable<string> values)
        {
            writer.WriteStartArray(name);
            foreach (var value in values ?? Array.Empty<string>())
            {
                writer.WriteStringValue(value);
            }

            writer.WriteEndArray();
        }

        private static void WriteBytes(Utf8JsonWriter writer, string name, byte[] value)
        {
            if (value == null)
            {
                writer.WriteNull(name);
            }
            else
            {
                writer.WriteBase64String(name, value);
            }
        }
    }
}
