// Stand-in for the outside debug-information assembly (namespace AX.Simatic.DebugInfo): the formatter
// that writes the text form of a debug-information container (debuginfo.txt).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AX.Simatic.DebugInfo.Format;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace AX.Simatic.DebugInfo
{
    /// <summary>
    /// Writes the entries of a <see cref="DIContainer"/> as text in the manner of LLVM debug metadata:
    /// one line <c>!id = !Kind(field: value, ...)</c> per entry, in container order. References are
    /// written as <c>!id</c>, nested messages inline, unset messages and empty lists are left out.
    /// </summary>
    public static class LLVMDwarfFormatter
    {
        /// <summary>
        /// Writes the text form of <paramref name="container"/> to <paramref name="output"/>, which
        /// stays open.
        /// </summary>
        public static void Format(DIContainer container, Stream output)
        {
            using var writer = new StreamWriter(output, new UTF8Encoding(false), 1024, true) { NewLine = "\n" };
            foreach (var field in DIContainer.Descriptor.Fields.InFieldNumberOrder())
            {
                foreach (IMessage entry in (IList)field.Accessor.GetValue(container))
                {
                    var id = (Ref)entry.Descriptor.FindFieldByName("id").Accessor.GetValue(entry);
                    writer.WriteLine($"!{id?.Id.ToString(CultureInfo.InvariantCulture) ?? "?"} = {FormatMessage(entry, true)}");
                }
            }

            writer.Flush();
        }

        private static string FormatMessage(IMessage message, bool skipId)
        {
            if (message is Ref reference)
            {
                return "!" + reference.Id.ToString(CultureInfo.InvariantCulture);
            }

            var fields = message.Descriptor.Fields.InFieldNumberOrder()
                .Where(f => !(skipId && f.Name == "id"))
                .Select(f => (f.Name, Value: FormatValue(f, f.Accessor.GetValue(message))))
                .Where(f => f.Value != null)
                .Select(f => $"{f.Name}: {f.Value}");
            return $"!{message.Descriptor.Name}({string.Join(", ", fields)})";
        }

        private static string FormatValue(FieldDescriptor field, object value)
        {
            if (field.IsRepeated)
            {
                var items = ((IList)value).Cast<object>().Select(v => FormatSingle(v)).ToList();
                return items.Count == 0 ? null : $"{{{string.Join(", ", items)}}}";
            }

            return value == null ? null : FormatSingle(value);
        }

        private static string FormatSingle(object value)
        {
            switch (value)
            {
                case IMessage message:
                    return FormatMessage(message, false);
                case string text:
                    return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case ByteString bytes:
                    return "\"" + Convert.ToHexString(bytes.ToByteArray()) + "\"";
                case Enum enumValue:
                    return enumValue.ToString();
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
            }
        }
    }
}
