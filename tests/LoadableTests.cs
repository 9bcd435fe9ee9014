/*
 * Checks that a module built through the builder interface is written as numbered code and data
 * blocks listed in loadable.json. It also tests the pieces that produce those numbers and lists.
 * Compile builds a fixed module: one initialised global, two callees and an entry function that
 * calls both. Block picks one block's entry out of the resulting loadable. TextOutputTests reuses
 * both helpers. Separate tests cover the callee list, reservation of block numbers and duplicate
 * attributes.
 */
using System;
using System.Linq;
using System.Text.Json;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Writer.Loadable;
using Attribute = AX.Target.Builder.Itf.Attribute;
using Xunit;

namespace AX.MC7plus.Tests
{
    /// <summary>The main job: a module built through the Itf is written as loadable blocks.</summary>
    public class LoadableTests
    {
        /// <summary>Two functions, a global with an initial value and an entry function that calls both.</summary>
        internal static MemoryStreamFactory Compile(BuilderParams builderParams)
        {
            var streams = new MemoryStreamFactory();
            IModule module = new Mc7PlusBuilder(streams, builderParams).AddModule("M");
            var ts = module.TypeSystem;
            // The initial value is the little-endian Int16 5. The global ends up in
            // TGlobalVariablesDB, whose realm the theory below checks.
            var counter = module.CreateGlobalVariable("M.counter", ts.Int16, ts.CreateScalarInitializer(ts.Int16, new byte[] { 5, 0 }));
            // Each callee returns its input a plus 1. ToList forces the lazy Select to run, so
            // both functions are built and finished before Main calls them.
            var callees = new[] { "M.First", "M.Second" }.Select(name =>
            {
                var function = module.AddFunction(name, new Parameter(ts.Int16, "r", ParameterDirection.Return, ParameterPassing.ByValue),
                    new[] { new Parameter(ts.Int16, "a", ParameterDirection.In, ParameterPassing.ByValue) });
                var body = function.CreateBasicBlockBuilder();
                body.CreateAssign(ts.Int16, function.CreateNamedValue("r", ts.Int16),
                    body.CreateAdd(ts.Int16, function.CreateNamedValue("a", ts.Int16), function.CreateImmediate(ts.Int16, new byte[] { 1, 0 })));
                body.CreateReturn();
                function.AddBasicBlock(body.Build());
                ((IFinishable)function).Finish();
                return function;
            }).ToList();
            var main = module.AddEntryFunction("M.Main", Scheduling.Cyclic());
            var block = main.CreateBasicBlockBuilder();
            foreach (var callee in callees)
            {
                // Main assigns counter = M.First(counter) and then counter = M.Second(counter).
                // Its callees are therefore both functions and the globals data block.
                block.CreateAssign(ts.Int16, counter, block.CreateCall(callee, new[] { new Argument("a", counter) }));
            }

            block.CreateReturn();
            main.AddBasicBlock(block.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();
            return streams;
        }

        /// <summary>
        /// Parses loadable.json again on every call. Single throws unless exactly one block has the
        /// given name.
        /// </summary>
        internal static JsonElement Block(MemoryStreamFactory streams, string name) =>
            JsonDocument.Parse(streams.GetStream("loadable.json")).RootElement.GetProperty("blocks").EnumerateArray()
                .Single(b => b.GetProperty("name").GetString() == name);

        [Theory]
        [InlineData(PlcTarget.S7_1500_PLC, true)]
        [InlineData(PlcTarget.None, false)]
        public void WritesCodeAndDataBlocksNumberedAndListedInTheLoadable(PlcTarget target, bool protectedBlocks)
        {
            var streams = Compile(new BuilderParams { PlcTarget = target });

            var first = Block(streams, "M.First");
            var second = Block(streams, "M.Second");
            var main = Block(streams, "M.Main");
            var globals = Block(streams, "TGlobalVariablesDB");
            // The functions are numbered 1 and 2 in the order they were added, and the cyclic
            // entry function gets 123.
            Assert.Equal((1u, 2u, 123u), (first.GetProperty("number").GetUInt32(), second.GetProperty("number").GetUInt32(), main.GetProperty("number").GetUInt32()));
            // binaryLength must equal the length of the stream named by binaryLocation.
            Assert.Equal(streams.GetStream(first.GetProperty("binaryLocation").GetString()).Length, first.GetProperty("binaryLength").GetUInt32());
            Assert.True(main.GetProperty("binaryLength").GetUInt32() > first.GetProperty("binaryLength").GetUInt32());
            // The signature is stored as Base64 and decodes to 56 bytes.
            Assert.Equal(56, Convert.FromBase64String(first.GetProperty("signature").GetString()).Length);
            // The callee list has the FCs in call order, then DB 2, which holds the global Main
            // reads and writes.
            Assert.Equal(new[] { "Fc 1", "Fc 2", "Db 2" }, main.GetProperty("callees").EnumerateArray()
                .Select(c => $"{c.GetProperty("type").GetString()} {c.GetProperty("number").GetUInt32()}"));
            var realm = globals.GetProperty("realms")[0];
            Assert.Equal(2u, realm.GetProperty("length").GetUInt32());
            Assert.Equal(new byte[] { 5, 0 }, realm.GetProperty("initialValues")[0].GetProperty("value").GetBytesFromBase64());
            // Only the S7_1500_PLC row expects a non-empty mac; with PlcTarget.None the mac is
            // empty.
            Assert.Equal(protectedBlocks, main.GetProperty("mac").GetString().Length > 0);
            Assert.Contains("target-meta-mc7p.json", streams.Streams.Keys);
        }

        [Fact]
        public void AKeyOverrideIsTheBaseOfTheTargetsKey()
        {
            // Key 0 means no override; any other key becomes 32 bytes of that value.
            string Mac(PlcTarget target, byte key) =>
                Block(Compile(new BuilderParams { PlcTarget = target, SimaticKeyOverride = key == 0 ? null : Enumerable.Repeat(key, 32).ToArray() }), "M.Main").GetProperty("mac").GetString();

            var macs = new[] { Mac(PlcTarget.S7_1500_PLC, 0), Mac(PlcTarget.S7_1500_PLC, 1), Mac(PlcTarget.S7_1500_PLC, 2), Mac(PlcTarget.S7_1500_VPLC, 1) };

            // All four macs differ: an override changes the mac, two overrides differ, and the
            // same override on another target differs too.
            Assert.Equal(macs.Length, macs.Distinct().Count());
        }

        [Fact]
        public void RemovingCalleeEntriesRemovesTheEntriesNamedAndLeavesIndicesUnique()
        {
            var list = new CalleeList();
            foreach (var symbol in new[] { "M.A", "M.B", "M.C" })
            {
                list.GetOrAddInternSymbol(symbol, BlockType.FC, new byte[8]);
            }
            var first = list.GetOrAddExternSymbol("M.X");
            list.GetOrAddExternSymbol("M.Y");

            // Removes index 0 and index 1, which belong to M.A and M.B, and removes the index of
            // M.X.
            list.RemoveEntries(new uint[] { 0, 1, first.Index });
            var added = list.GetOrAddExternSymbol("M.Z");

            // The kept entries stay in their order, and the entry added after removal comes last.
            Assert.Equal(new[] { "M.C", "M.Y", "M.Z" }, list.Select(e => e.LinkerSymbol.Text));
            // GetAt with the new entry's index finds it, so its index does not collide with a kept
            // entry's.
            Assert.Equal("M.Z", list.GetAt(added.Index).LinkerSymbol.Text);
        }

        [Fact]
        public void AllocatedBlockNumbersSkipReservedOnes()
        {
            var numbers = new BlockNumberProvider();
            // FC number 1 is taken by name before any allocation.
            numbers.Reserve(BlockType.FC, "M.Reserved", 1);

            // Allocation starts past the reserved number, so the first free FC number here is 2.
            Assert.Equal(2u, numbers.AllocateNextBlockNumber(BlockType.FC, "M.F"));
        }

        [Fact]
        public void AnAttributeAddedTwiceToAFunctionIsRejected()
        {
            IModule module = new Mc7PlusBuilder(new MemoryStreamFactory(), new BuilderParams { PlcTarget = PlcTarget.None }).AddModule("M");
            var function = (IAttributable)module.AddFunction("M.F");
            function.AddAttribute(new Attribute("inline"));

            // A second attribute with the same name on one function throws BuilderException.
            Assert.Throws<BuilderException>(() => function.AddAttribute(new Attribute("inline")));
        }
    }
}
