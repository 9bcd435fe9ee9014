using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.IntrinsicsGenerator
{
    /// <summary>
    /// Builds the libraries that <c>Code/Intrinsics.cs</c> reads: one module per library, compiled by the target's
    /// own builder with <see cref="BuilderParams.CompileToLib"/>, its written streams packed into a zip.
    /// </summary>
    public static class IntrinsicLibraries
    {
        /// <summary>The library names; a library's module is <c>_AX.Intrinsic.&lt;Name&gt;</c>.</summary>
        public static IReadOnlyList<string> Names { get; } = new[] { "DynCast", "Strings", "ArrayBounds" };

        /// <summary>Builds the library <paramref name="name"/> and returns the zip archive's bytes.</summary>
        public static byte[] Build(string name)
        {
            var streams = new MemoryStreamFactory();
            var builder = new Mc7PlusBuilder(streams, new BuilderParams { CompileToLib = true, PlcTarget = PlcTarget.None });
            IModule module = builder.AddModule(new FullyQualifiedName($"_AX.Intrinsic.{name}"));
            var functions = new IntrinsicFunctions(module);
            switch (name)
            {
                case "DynCast":
                    functions.AddDynCast();
                    break;
                case "Strings":
                    functions.AddStrings();
                    break;
                case "ArrayBounds":
                    functions.AddArrayBounds();
                    break;
                default:
                    throw new ArgumentException($"Unknown intrinsic library '{name}'.", nameof(name));
            }

            ((IFinishable)module).Finish();

            // Entries in name order with a fixed time, so that only the functions' random init vectors vary.
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var (entryName, stream) in streams.Streams.OrderBy(s => s.Key, StringComparer.Ordinal))
                {
                    ZipArchiveEntry entry = archive.CreateEntry(entryName);
                    entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using Stream entryStream = entry.Open();
                    entryStream.Write(stream.ToArray());
                }
            }

            return zip.ToArray();
        }
    }
}
