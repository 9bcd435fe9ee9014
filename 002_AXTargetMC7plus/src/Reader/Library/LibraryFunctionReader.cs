/*
 * Loads the extern functions of a library. The catalog resource maps each linker symbol to a
 * resource name, and each of those resources is a JSON description that is parsed into an
 * ExternFunction. ReadFunction takes the callee list, parameter slots, binary block, name and
 * block type from that description, and decrypts the code and optimization info with the IV stored
 * next to them. Missing properties and malformed JSON are rethrown as BuilderException, naming the
 * linker symbol.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Writer.BlockSignature;
using AX.Target.MC7plus.Writer.Library;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using AX.Target.Builder.Itf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Reader.Library
{
    internal static class LibraryFunctionReader
    {
        private const string CatalogName = "catalog.json";

        [NotNull, ItemNotNull]
        public static IEnumerable<ExternFunction> ReadFunctions([NotNull] ILibrary library)
        {
            // ReadFunctions is an iterator, so the catalog is opened when enumeration starts, not
            // when the method is called.
            var catalog = ReadCatalog(library);
            foreach (var catalogEntry in catalog)
            {
                // Each resource stream lives for one pass of the loop. ReadFunction has finished
                // parsing it before the yield, so the returned function no longer reads it. A null
                // from OpenResource becomes a BuilderException.
                using var functionStream = library.OpenResource(catalogEntry.Value) ?? throw new BuilderException($"Missing library resource '{catalogEntry.Value}'.");
                yield return ReadFunction(functionStream, catalogEntry.Key);
            }
        }

        [NotNull]
        public static ExternFunction ReadFunction([NotNull] Stream stream, in LinkerSymbol linkerSymbol)
        {
            // Only KeyNotFoundException from GetProperty and JsonException are translated below.
            // Other exceptions pass through unchanged, such as those from Enum.Parse, base64
            // decoding or a call signature of the wrong length.
            try
            {
                using var jsonDoc = JsonDocument.Parse(stream);
                var root = jsonDoc.RootElement;

                var calleeList = ReadCalleeList(root.GetProperty("callee_list"));
                var parameterSlots = ReadParameterSlots(root.GetProperty("params"));
                var binaryData = ReadBinaryData(root.GetProperty("binary"));
                var iv = binaryData.initVector;
                // ReadBinaryData returns the bytes still encrypted, together with the IV. Here
                // only the code and opti arrays are decrypted; the call signature and immediate
                // longs are used as read.
                var binaryDataDecrypted = new ExternFunction.BinaryData(
                                                                        binaryData.binaryData.CallSignature,
                                                                        binaryData.binaryData.Binary.DecryptUsingAES(iv),
                                                                        binaryData.binaryData.OptiInfo.DecryptUsingAES(iv),
                                                                        binaryData.binaryData.ImmediateLongs);
                var name = root.GetProperty("name").GetString();
                var functionType = ReadBlockType(root);

                return new ExternFunction(functionType, (FullyQualifiedName) name, linkerSymbol, parameterSlots, calleeList, new ImmediateMemory(functionType), binaryDataDecrypted);
            }
            catch (KeyNotFoundException notFoundEx)
            {
                throw new BuilderException($"Missing property in library description for function {linkerSymbol}.", notFoundEx);
            }
            catch (JsonException jsonEx)
            {
                throw new BuilderException($"Invalid library format for function {linkerSymbol}.", jsonEx);
            }
        }

        /// <summary>
        /// Splits the callee array by its "extern" flag. Every entry must carry idx, symbol, type
        /// and sig even when it is extern, because all four are read before the flag is tested.
        /// Only internal entries keep the type, signature and number.
        /// </summary>
        [NotNull]
        private static ICalleeList ReadCalleeList(in JsonElement calleeList)
        {
            var internalCallees = new List<CalleeListEntry>();
            var externalCallees = new List<CalleeListEntry>();
            foreach (var calleeListEntry in calleeList.EnumerateArray())
            {
                var index = calleeListEntry.GetProperty("idx").GetUInt32();
                var symbol = calleeListEntry.GetProperty("symbol").GetString();
                // The type string is matched to a BlockType member with case ignored, so a name
                // that differs only in case still parses; an unknown name throws
                // ArgumentException.
                var type = (BlockType) System.Enum.Parse(typeof(BlockType), calleeListEntry.GetProperty("type").GetString(), true);
                var signature = calleeListEntry.GetProperty("sig").GetBytesFromBase64();
                // The "nr" property is optional; when it is absent the number stays null.
                ushort? number = null;
                if (calleeListEntry.TryGetProperty("nr", out var numberProperty))
                {
                    number = numberProperty.GetUInt16();
                }

                if (calleeListEntry.GetProperty("extern").GetBoolean())
                {
                    externalCallees.Add(CalleeListEntry.NewExtern((LinkerSymbol) symbol, index));
                }
                else
                {
                    internalCallees.Add(CalleeListEntry.NewIntern((LinkerSymbol) symbol, type, index, signature, number));
                }
            }

            return new CalleeList(internalCallees, externalCallees);
        }

        /// <summary>
        /// Each property of the params object becomes one slot, named after the property and kept
        /// in the order the JSON lists them.
        /// </summary>
        private static IReadOnlyCollection<(string name, NativeSlot type)> ReadParameterSlots(in JsonElement paramsJson)
        {
            var paramsList = new List<(string name, NativeSlot type)>();
            foreach (var parameter in paramsJson.EnumerateObject())
            {
                paramsList.Add((parameter.Name, ReadParameterSlot(parameter)));
            }

            return paramsList;
        }

        /// <summary>
        /// Builds a ClassicParameter slot from a parameter object such as {"Byte": 4, "size": 1}.
        /// The first property whose name matches a location gives the location and the number
        /// passed with it, here Byte and 4, and "size" gives the size, here 1.
        /// </summary>
        [NotNull]
        private static NativeSlot ReadParameterSlot(in JsonProperty parameter)
        {
            var properties = parameter.Value.EnumerateObject();
            var locationProperty = default(JsonProperty);
            Location location = default;
            // The loop starts from default(Location), which it compares with Location.Null, and
            // stops at the first recognized name, matched case-sensitively. Later location
            // properties are ignored, and unrecognized ones such as "size" are skipped.
            while (location == Location.Null && properties.MoveNext())
            {
                locationProperty = properties.Current;
                location = locationProperty.Name switch
                           {
                               "Bit" => Location.Bit,
                               "Byte" => Location.Byte,
                               "Word" => Location.Word,
                               "DWord" => Location.DWord,
                               "LWord" => Location.LWord,
                               "Real" => Location.Real,
                               "Pointer" => Location.Pointer,
                               _ => Location.Null
                           };
            }

            // Reached when the object has no property named Bit, Byte, Word, DWord, LWord, Real or
            // Pointer.
            if (location == Location.Null)
            {
                throw new BuilderException("Invalid library format, missing location at parameter.");
            }

            var size = parameter.Value.GetProperty("size").GetUInt32();
            // The slot type comes from the location alone through NativeSlot.TypeFromLocation. The
            // matched property's value must be a non-negative integer that fits in a uint.
            return new NativeSlot(Scope.ClassicParameter, location, locationProperty.Value.GetUInt32(), NativeSlot.TypeFromLocation(location), size);
        }

        private static BlockType ReadBlockType(in JsonElement root)
        {
            return (BlockType) System.Enum.Parse(typeof(BlockType), root.GetProperty("type").GetString(), true);
        }

        /// <summary>
        /// All five properties are base64 strings. The sig bytes must decode to exactly 56 bytes,
        /// or CallSignatureData.Unpack throws.
        /// </summary>
        private static (ExternFunction.BinaryData binaryData, byte[] initVector) ReadBinaryData(in JsonElement binaryJson)
        {
            var callSignature = CallSignatureData.Unpack(binaryJson.GetProperty("sig").GetBytesFromBase64());
            var optiInfo = binaryJson.GetProperty("opti").GetBytesFromBase64();
            var immediateLongs = binaryJson.GetProperty("immLong").GetBytesFromBase64();
            var binary = binaryJson.GetProperty("code").GetBytesFromBase64();
            var iv = binaryJson.GetProperty("iv").GetBytesFromBase64();

            return (new ExternFunction.BinaryData(callSignature, binary, optiInfo, immediateLongs), iv);
        }

        [NotNull]
        private static IDictionary<LinkerSymbol, string> ReadCatalog([NotNull] ILibrary library)
        {
            // CatalogReader builds the whole dictionary before this stream is disposed, so the
            // returned map does not depend on the stream.
            using var catalogStream = library.OpenResource(CatalogName) ?? throw new BuilderException($"Missing library resource '{CatalogName}'.");
            return CatalogReader.Read(catalogStream);
        }
    }
}
