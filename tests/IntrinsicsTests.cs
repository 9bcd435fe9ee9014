/*
 * Tests how intrinsic functions are used and shipped. Intrinsics called from a built function must
 * appear as callees in loadable.json, or, for inline ones, inside the caller. StringSetAt must
 * pass its position as a byte. For every intrinsic library name, the library built by
 * IntrinsicLibraries.Build must read back to the same functions, binaries and parameter slots as
 * the library embedded in the assembly. ZipLibrary serves either library to LibraryFunctionReader.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.IntrinsicsGenerator;
using AX.Target.MC7plus.Reader.Library;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class IntrinsicsTests
    {
        [Fact]
        public void IntrinsicFunctionsAreLinkedAsCalledBlocks()
        {
            var streams = new MemoryStreamFactory();
            IModule module = new Mc7PlusBuilder(streams, new BuilderParams { PlcTarget = PlcTarget.None }).AddModule(new FullyQualifiedName("Demo"));
            ITypeSystem ts = module.TypeSystem;
            // Two distinct interface types give the dynamic convert a source reference type and a
            // target reference type.
            IType refA = ts.CreatePointerType(new FullyQualifiedName("REF_TO IA"), ts.CreateInterfaceTypeBuilder(new FullyQualifiedName("IA")).Build().Item1);
            IType refB = ts.CreatePointerType(new FullyQualifiedName("REF_TO IB"), ts.CreateInterfaceTypeBuilder(new FullyQualifiedName("IB")).Build().Item1);
            IType text = ts.CreateStringType("STRING[10]", ts.Char, 10);
            // An unbound one-dimensional INT array behind a reference is the argument the
            // upper-bound intrinsic takes.
            IType refArray = ts.CreatePointerType(new FullyQualifiedName("REF_TO ARRAY[*] OF INT"), ts.CreateUnboundArrayType("ARRAY[*] OF INT", 1, ts.Int16));
            IFunction use = module.AddFunction("Use", new Parameter(ts.Int32, "Use", ParameterDirection.Return, ParameterPassing.ByValue), new[]
            {
                new Parameter(refA, "a", ParameterDirection.In, ParameterPassing.ByValue),
                new Parameter(text, "s", ParameterDirection.In, ParameterPassing.ByValue),
                new Parameter(refArray, "p", ParameterDirection.In, ParameterPassing.ByValue),
            });

            IBasicBlockBuilder b = use.CreateBasicBlockBuilder();
            // Converting between the two interface references is what brings in the
            // ax_dyn_cast_itf_itf block checked below.
            b.CreateDynamicConvert(refB, refA, use.CreateNamedValue("a", refA));
            b.CreateIntrinsicCall(KnownIntrinsics.StringGetAt, new[] { new Argument("src", use.CreateNamedValue("s", text)), new Argument("pos", use.CreateImmediate(ts.UInt8, new byte[] { 1 })) });
            // The dimension is passed as a 4-byte UINT holding 1 in little-endian order.
            IValue upper = b.CreateIntrinsicCall(KnownIntrinsics.UpperBound, new[] { new Argument("arrayPointer", use.CreateNamedValue("p", refArray)), new Argument("dimension", use.CreateImmediate(ts.UInt32, new byte[] { 1, 0, 0, 0 })) });
            b.CreateAssign(ts.Int32, use.CreateNamedValue("Use", ts.Int32), upper);
            b.CreateReturn();
            use.AddBasicBlock(b.Build());
            ((IFinishable)use).Finish();
            ((IFinishable)module).Finish();

            using JsonDocument loadable = JsonDocument.Parse(streams.GetStream("loadable.json"));
            var blocks = loadable.RootElement.GetProperty("blocks").EnumerateArray().ToList();
            // Finds the single block entry with the given name; Single throws if no entry or
            // several entries match.
            JsonElement Block(string name) => blocks.Single(x => x.GetProperty("name").GetString() == name);
            // Callees are listed by block number, so each intrinsic's block number is looked up
            // and checked against this list.
            var called = Block("Use").GetProperty("callees").EnumerateArray().Select(c => c.GetProperty("number").GetInt32()).ToList();
            // string_get_at (one block, no local data) is not among them: its "inline" attribute puts its body into Use.
            foreach (string intrinsic in new[] { "_AX.Intrinsic.DynCast.ax_dyn_cast_itf_itf", "_AX.Intrinsic.ArrayBounds.get_upper_bound" })
            {
                Assert.Contains(Block(intrinsic).GetProperty("number").GetInt32(), called);
            }
        }

        [Fact]
        public void TheNarrowStringSetAtTakesAByteWidePosition()
        {
            var streams = new MemoryStreamFactory();
            // Text output adds a per-block text listing next to the binary, and the assertion
            // reads that listing.
            IModule module = new Mc7PlusBuilder(streams, new BuilderParams { PlcTarget = PlcTarget.None, OutputFormat = OutputFormat.Binary | OutputFormat.Text }).AddModule(new FullyQualifiedName("Demo"));
            ITypeSystem ts = module.TypeSystem;
            IType text = ts.CreateStringType("STRING[10]", ts.Char, 10);
            // A null return parameter makes Use return nothing; s is passed by reference.
            IFunction use = module.AddFunction("Use", null, new[] { new Parameter(text, "s", ParameterDirection.In, ParameterPassing.ByReference) });
            IBasicBlockBuilder b = use.CreateBasicBlockBuilder();
            b.CreateIntrinsicCall(KnownIntrinsics.StringSetAt, new[] { new Argument("src", use.CreateNamedValue("s", text)), new Argument("pos", use.CreateImmediate(ts.UInt8, new byte[] { 1 })), new Argument("value", use.CreateImmediate(ts.Char, new byte[] { 65 })) });
            b.CreateReturn();
            use.AddBasicBlock(b.Build());
            ((IFinishable)use).Finish();
            ((IFinishable)module).Finish();

            // The listing is split into lines, and one of them must assign the position 1 into an
            // 8-bit slot as a BYTE.
            Assert.Contains("Assign BYTE, GLOBAL SLOT8 0, USINT 1", new StreamReader(streams.GetStream("Use@1_FC1.txt")).ReadToEnd().Split(System.Environment.NewLine));
        }

        [Fact]
        public void GeneratedLibrariesReadBackToTheEmbeddedFunctions()
        {
            // Each name selects the embedded resource
            // AX.Target.MC7plus.Intrinsics.{name}._AX.Intrinsic.{name}.lib.
            foreach (string name in IntrinsicLibraries.Names)
            {
                using var embedded = new ZipLibrary(typeof(Mc7PlusBuilder).Assembly.GetManifestResourceStream($"AX.Target.MC7plus.Intrinsics.{name}._AX.Intrinsic.{name}.lib"));
                using var generated = new ZipLibrary(new MemoryStream(IntrinsicLibraries.Build(name)));

                // Both lists are ordered by symbol, so the comparison does not depend on the order
                // of entries in the archive.
                var expected = LibraryFunctionReader.ReadFunctions(embedded).OrderBy(f => f.Symbol.Text).ToList();
                var actual = LibraryFunctionReader.ReadFunctions(generated).OrderBy(f => f.Symbol.Text).ToList();

                // Without this check, an empty embedded library would let every later comparison
                // pass with nothing compared.
                Assert.NotEmpty(expected);
                Assert.Equal(expected.Select(f => f.Symbol.Text), actual.Select(f => f.Symbol.Text));
                Assert.Equal(expected.Select(f => f.Binary), actual.Select(f => f.Binary));
                // Parameter slots are compared per function as a comma-joined list of
                // name:LocationNumber strings.
                Assert.Equal(expected.Select(f => string.Join(",", f.ParameterSlots.Select(p => $"{p.name}:{p.slot.Location}{p.slot.Number}"))),
                    actual.Select(f => string.Join(",", f.ParameterSlots.Select(p => $"{p.name}:{p.slot.Location}{p.slot.Number}"))));
            }
        }

        /// <summary>
        /// Wraps a zip archive as an ILibrary; disposing the wrapper disposes the archive.
        /// </summary>
        private sealed class ZipLibrary : ILibrary, System.IDisposable
        {
            private readonly ZipArchive archive;

            public ZipLibrary(Stream stream) => archive = new ZipArchive(stream, ZipArchiveMode.Read);

            public string Name => "intrinsics";

            /// <summary>
            /// A name with no entry in the archive yields null instead of throwing.
            /// </summary>
            public Stream OpenResource(string name) => archive.GetEntry(name)?.Open();

            public void Dispose() => archive.Dispose();
        }
    }
}
