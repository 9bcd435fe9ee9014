using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AX.Dev.MC7plusText;
using AX.MC7plus.Assembler;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Writer.Loadable;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    /// <summary>Text output of the code blocks, memory dumps, and assembler text printed through the plug-in.</summary>
    public class TextOutputTests
    {
        /// <summary>A global with an initial value, a BOOL global after it and an entry function with one local, then the given code.</summary>
        private static MemoryStreamFactory Compile(OutputFormat outputFormat, bool dump = false,
            Action<IModule, IFunction, IBasicBlockBuilder> addCode = null)
        {
            var streams = new MemoryStreamFactory();
            // OutputFormat flags combine, so Binary can be requested together with Text or
            // TextWithSac. DumpMemoryLayout adds the _dump.txt files.
            var builderParams = new BuilderParams { PlcTarget = PlcTarget.None, OutputFormat = outputFormat, DumpMemoryLayout = dump };
            IModule module = new Mc7PlusBuilder(streams, builderParams).AddModule("M");
            var ts = module.TypeSystem;
            // counter takes bits 0 to 15 of the globals block, so flag starts at bit 16. The dump
            // and array tests rely on these offsets.
            module.CreateGlobalVariable("M.counter", ts.Int16, ts.CreateScalarInitializer(ts.Int16, new byte[] { 5, 0 }));
            module.CreateGlobalVariable("M.flag", ts.Bool, null);
            var main = module.AddEntryFunction("M.Main", Scheduling.Cyclic());
            var body = main.CreateBasicBlockBuilder();
            // x is the entry function's only local unless a test adds one, so it sits at
            // LOCAL[0.0].
            body.CreateAssign(ts.Int16, main.CreateNamedValue("x", ts.Int16), main.CreateImmediate(ts.Int16, new byte[] { 7, 0 }));
            // Runs after the assignment to x and before the return, so added code lands between
            // them in the same block.
            addCode?.Invoke(module, main, body);
            body.CreateReturn();
            main.AddBasicBlock(body.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();
            return streams;
        }

        /// <summary>Interface M.IA with one method, and class M.C that implements it with M.C.F.</summary>
        private static (IType refIa, IType c, IType refC) AddClassWithInterface(IModule module)
        {
            var ts = module.TypeSystem;
            // The interface gets one virtual function slot, which the resolver fills at index 0.
            var (ia, iaResolver) = ts.CreateInterfaceTypeBuilder("M.IA").SetFunctionCount(1).Build();
            var refIa = ts.CreatePointerType("REF_TO M.IA", ia);
            // The prototype takes its instance as a by-value this of the interface reference type.
            iaResolver.ResolveVirtualFunctions(new[] { (0, module.AddPrototypeFunction("M.IA.F", null, new[] { new Parameter(refIa, "this", ParameterDirection.In, ParameterPassing.ByValue) { IsInstance = true } })) });
            var classBuilder = ts.CreateStructuredTypeBuilder("M.C").AddMember("v", ts.Int16);
            var descriptorBuilder = classBuilder.GetClassDescriptorBuilder();
            // AddInterface returns the object that later binds class methods to the interface's
            // slots.
            var implementations = descriptorBuilder.AddInterface(ia);
            descriptorBuilder.Build();
            var c = classBuilder.Build();
            // The class is registered before a pointer type to it is made and before its method is
            // declared.
            ts.AddType(c);
            var refC = ts.CreatePointerType("REF_TO M.C", c);
            var method = module.AddFunction("M.C.F", null, new[] { new Parameter(refC, "this", ParameterDirection.In, ParameterPassing.ByValue) { IsInstance = true } });
            var body = method.CreateBasicBlockBuilder();
            body.CreateReturn();
            method.AddBasicBlock(body.Build());
            ((IFinishable)method).Finish();
            // Binding happens only after M.C.F is finished, tying slot 0 of M.IA to it.
            implementations.BindImplementations(ia, new[] { (0, method) });
            return (refIa, c, refC);
        }

        /// <summary>
        /// Splits on Environment.NewLine, so files are compared line by line using the platform's
        /// line ending.
        /// </summary>
        private static string[] Lines(MemoryStreamFactory streams, string name) =>
            new StreamReader(streams.GetStream(name)).ReadToEnd().Split(Environment.NewLine);

        [Fact]
        public void TextOutputHoldsTheInstructionsOfEachCodeBlock()
        {
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text);

            // The listing holds three instructions: the block's label, 7 assigned to x at
            // LOCAL[0.0], and the return.
            Assert.Equal(new[] { "AWNL VOID, Label 1", "Assign WORD, LOCAL[0.0], INT 7", "Return VOID, REAL 1" }, Lines(streams, "M.Main@1_OB123.txt"));
        }

        [Fact]
        public void TextWithSacPrecedesEachInstructionWithItsAddress()
        {
            var instructions = Lines(Compile(OutputFormat.Binary | OutputFormat.Text), "M.Main@1_OB123.txt");
            var streams = Compile(OutputFormat.Binary | OutputFormat.TextWithSac);

            var lines = Lines(streams, "M.Main@1_OB123.txt");
            // With SAC, every instruction line is preceded by an address comment. The odd lines
            // must therefore equal the plain listing from the same module.
            Assert.Equal(instructions, lines.Where((_, i) => i % 2 == 1));
            // Each SAC line states the address in decimal and again in hex, followed by a UID.
            var sacs = lines.Where((_, i) => i % 2 == 0).Select(l => Regex.Match(l, @"^// SAC (\d+)\(0x([0-9A-F]+)\) UID \d+$")).ToList();
            // For every line, the decimal and hex forms must give the same number.
            Assert.All(sacs, m => Assert.Equal(uint.Parse(m.Groups[1].Value), Convert.ToUInt32(m.Groups[2].Value, 16)));
            var addresses = sacs.Select(m => long.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(0, addresses[0]);
            // The addresses start at 0 and strictly increase, and the last one lies inside the
            // block's binary.
            Assert.True(addresses.Zip(addresses.Skip(1)).All(p => p.First < p.Second) && addresses[^1] < streams.GetStream("M.Main@1_OB123.bin").Length);
        }

        [Fact]
        public void DumpsListTheAllocationsOfEachMemory()
        {
            var streams = Compile(OutputFormat.Binary, dump: true);

            var function = Lines(streams, "M.Main@1_OB123_dump.txt");
            // The dump's first line names the block kind, number and function, and includes a CRC.
            Assert.StartsWith("OB 123 - M.Main, Symbol: M.Main$, CRC: 0x", function[0]);
            // x lies at byte 0, bit 0 of the function's memory.
            Assert.Contains("[0.0 (0)]/[0.0 (0)]: x : INT", function);
            var globals = Lines(streams, "TGlobalVariablesDB_dump.txt");
            // counter sits at bit 0 with its initial value 5, and flag at bit 16, which is byte 2.
            Assert.Equal(new[] { "DB 2 - TGlobalVariablesDB", "[0.0 (0)]/[0.0 (0)]: M.counter : INT = 5", "[2.0 (16)]/[2.0 (16)]: M.flag : BOOL" },
                globals.Where(l => l.StartsWith("DB") || l.StartsWith("[")));
            // The last BOOL starts a third byte, which both the dump's size and the block's length count.
            Assert.Contains("Size [bytes]: 3", globals);
            // The realm length in the loadable agrees with the dump: 3 bytes.
            Assert.Equal(3u, LoadableTests.Block(streams, "TGlobalVariablesDB").GetProperty("realms")[0].GetProperty("length").GetUInt32());
        }

        [Fact]
        public void AStructEndingInABoolIsMovedGrantedAndSizedInWholeBytes()
        {
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text, dump: true, (module, main, body) =>
            {
                var ts = module.TypeSystem;
                // Valve is an INT at bits 0 to 15, then a BOOL at bit 16, so 17 bits in all.
                var valve = ts.CreateStructuredTypeBuilder("M.Valve").AddMember("id", ts.Int16).AddMember("open", ts.Bool).Build();
                var pumpBuilder = ts.CreateStructuredTypeBuilder("M.Pump").AddMember("rpm", ts.Int16).AddMember("running", ts.Bool);
                // Only Pump gets a class descriptor, so it is the one that appears in VTablesDB.
                pumpBuilder.GetClassDescriptorBuilder().Build();
                var pump = pumpBuilder.Build();
                ts.AddType(valve);
                ts.AddType(pump);
                var v1 = module.CreateGlobalVariable("M.v1", valve);
                module.CreateGlobalVariable("M.pump", pump);
                // The struct copy v2 = v1 is what produces the MoveBlock2 checked below.
                body.CreateAssign(valve, module.CreateGlobalVariable("M.v2", valve), v1);
                body.CreateAssign(ts.Bool, body.CreateMemberAccess(valve, v1, "open"), main.CreateImmediate(ts.Bool, new byte[] { 1 }));
            });

            // Valve holds 17 bits: its copy moves 3 bytes, and its BOOL is granted 1 byte.
            var text = Lines(streams, "M.Main@1_OB123.txt");
            Assert.Contains(text, l => l.StartsWith("MoveBlock2 BYTE, ") && l.EndsWith(", LWORD 3"));
            // The store to open is an ADOG at the member's bit offset 16, granting 1 byte.
            Assert.Contains(text, l => l.StartsWith("ADOG VOID, ") && l.EndsWith(", UDINT 16, UDINT 1"));
            // A Pump instance ends in its BOOL at bit 144, so it takes 19 bytes.
            Assert.Contains("    [16.0 (128)]/[16.0 (128)]: $inst_byte_size : UDINT = 19", Lines(streams, "VTablesDB_dump.txt"));
        }

        [Fact]
        public void AnInitializerSetLaterOnALocalIsWrittenByTheEntryCode()
        {
            // The initializer is set only after the assignment of 7 has been built, yet it still
            // reaches the entry code.
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text, addCode: (module, main, body) =>
                main.SetValueInitializer("x", module.TypeSystem.CreateScalarInitializer(module.TypeSystem.Int16, new byte[] { 9, 0 })));

            // The initial value 9 is written to x at LOCAL[0.0] as a WORD.
            Assert.Contains("Assign WORD, LOCAL[0.0], WORD 9", Lines(streams, "M.Main@1_OB123.txt"));
        }

        [Fact]
        public void ABlockThatFirstLoadsALongImmediateStartsWithItsLabel()
        {
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text, addCode: (module, main, body) =>
            {
                // The cast reaches EmitTcsAndLoadValue, which the builder interface does not
                // offer. The block is added inside the callback, before the main body.
                var block = (BasicBlockBuilder)main.CreateBasicBlockBuilder();
                block.EmitTcsAndLoadValue(main.CreateImmediate(module.TypeSystem.CreateStringType("STRING[2]", module.TypeSystem.Char, 2), new byte[] { 65, 66 }));
                block.CreateReturn();
                main.AddBasicBlock(block.Build());
            });

            var text = Lines(streams, "M.Main@1_OB123.txt");
            Assert.Equal("AWNL VOID, Label 2", text[3]);
            Assert.StartsWith("LAR1 ", text[4]);
        }

        [Fact]
        public void EqualReferencesCompareEveryFieldForEquality()
        {
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text, addCode: (module, main, body) =>
            {
                var refInt = module.TypeSystem.CreatePointerType("REF_TO INT", module.TypeSystem.Int16);
                // A single equality test between two REF_TO INT values.
                body.CreateCompareEqual(refInt, main.CreateNamedValue("a", refInt), main.CreateNamedValue("b", refInt));
            });

            // That one comparison must produce four Equal instructions in the listing.
            Assert.Equal(4, Lines(streams, "M.Main@1_OB123.txt").Count(l => l.StartsWith("Equal UnequalOrEqual, ")));
        }

        [Fact]
        public void ABBoolAwareBinaryOperationKeepsItsSecondOperand()
        {
            var text = new StringWriter();

            // Writes directly to a StringWriter, without compiling a module.
            new MC7PlusASCIIWriter(text).AddBBoolAware(0, PlusOperator.Add, Immediate.Create(PlusType.Bool, 1), Immediate.Create(PlusType.Bool, 0));

            // Both operands are printed as BOOL values.
            Assert.Equal("Add BOOL 1, BOOL 0", text.ToString());
        }

        [Fact]
        public void AConstantClassReferenceConvertsToAnInterfaceAsTheClassDoes()
        {
            Compile(OutputFormat.Binary, addCode: (module, main, body) =>
            {
                var (refIa, c, refC) = AddClassWithInterface(module);
                var instance = module.CreateGlobalVariable("M.instance", c);
                var convert = module.GetCompileTimeBuilder();

                // Converting the same instance must give equal results whether the source type is
                // the class or a reference to it.
                Assert.Equal(convert.CreateInstanceConvert(refIa, c, instance), convert.CreateInstanceConvert(refIa, refC, instance));
            });
        }

        [Fact]
        public void AnInterfaceShimSkipsTheCastOfANullInstance()
        {
            var streams = Compile(OutputFormat.Binary | OutputFormat.Text, addCode: (module, main, body) => AddClassWithInterface(module));

            // Exactly one listing stream has the interface, method and class in its name and ends
            // in .txt.
            var shim = Lines(streams, streams.Streams.Keys.Single(k => k.StartsWith("$M.IA_F_M.C@") && k.EndsWith(".txt")));
            Assert.Equal(new[] { "Jmc GLOBAL SLOTBIT 0, Label 2", "Bra VOID, Label 3", "AWNL VOID, Label 2" }, shim[3..6]);
        }

        [Fact]
        public void AssembledStatementsArePrintedInTheAssemblersSyntax()
        {
            var statements = new[]
            {
                "MOVE INT, GLOBAL SLOT16 1, BLOCK SLOT16 2", "MOVE DINT, DB5 DBX [2.0], L[4.0]",
                "ADD F_ENO, INT, GLOBAL SLOT16 1, INT 5, GLOBAL SLOT16 3", "LD_CMP GT, INT, GLOBAL SLOT16 3, INT 100",
                "JMP_BOOL F_NOT, GLOBAL SLOTBIT 0, UINT 1", "MOVE DINT, TYPE_SAFE GRANTED GLOBAL L 2[16], GLOBAL SLOT32 4", "RET"
            };
            var text = new StringWriter();
            var errors = new StringWriter();

            // Statements are joined with ";\n" and closed with a final ";"; the call returns an
            // error count.
            int count = Assembler.Assembler.Compile(string.Join(";\n", statements) + ";",
                new AssemblerOutput { Exchanger = new MC7PlusASCIIWriter(text), ErrorWriter = errors });

            Assert.Equal("", errors.ToString());
            Assert.Equal(0, count);
            // The writer prints each statement exactly as given, one per line.
            Assert.Equal(statements, text.ToString().Split(Environment.NewLine));
        }

        [Fact]
        public void AFreeMemberFollowsAFixedMemberWhoseTypeWasBuiltLater()
        {
            // Uses default BuilderParams; only the type system is needed.
            var ts = new Mc7PlusBuilder(new MemoryStreamFactory(), new BuilderParams()).AddModule("M").TypeSystem;
            var headBuilder = ts.CreateStructuredTypeBuilder("M.Head");
            // head's type is only forward-declared here, so its size is unknown when Frame gets
            // its members.
            var frameBuilder = ts.CreateStructuredTypeBuilder("M.Frame").AddStartMember("head", headBuilder.GetForwardDeclaration()).AddMember("crc", ts.Int16);
            // Head gets its INT32 member and is built only after Frame's members were declared.
            headBuilder.AddMember("id", ts.Int32).Build();

            // The head takes 32 bits once built, so crc starts behind it.
            Assert.Equal(32u, ((IMC7plusStruct)frameBuilder.Build()).Members.Single(m => m.Name == "crc").RelativeBitOffset);
        }

        [Fact]
        public void AnArrayOfArraysAlignsToItsElementWidth()
        {
            var streams = Compile(OutputFormat.Binary, dump: true, (module, main, body) =>
            {
                var ts = module.TypeSystem;
                // A Row holds three INTs at indices 0 to 2. The Grid below holds two Rows.
                var row = ts.CreateArrayTypeBuilder("M.Row", ts.Int16).AddDimension(0, 2).Build();
                module.CreateGlobalVariable("M.grid", ts.CreateArrayTypeBuilder("M.Grid", row).AddDimension(0, 1).Build());
            });

            // After the BOOL at bit 16, the next INT boundary is bit 32.
            Assert.Contains(Lines(streams, "TGlobalVariablesDB_dump.txt"), l => l.StartsWith("[4.0 (32)]/[4.0 (32)]: M.grid : "));
        }

        [Fact]
        public void AnAllocationBelowEarlierOnesLeavesTheNextBehindTheHighest()
        {
            var int16 = (IMC7plusType)new Mc7PlusBuilder(new MemoryStreamFactory(), new BuilderParams()).AddModule("M").TypeSystem.Int16;
            // Works on the volatile memory of a standalone data block, without a module.
            var memory = new DataBlock("M.D").VolatileMemory;
            // high occupies bits 32 to 47.
            memory.Allocate("high", int16, new Offset(32ul));
            memory.Allocate("low", int16, new Offset(0ul));
            // Without an offset, the next slot comes after the highest allocation, at bit 48 or
            // byte 6, not after low.
            memory.Allocate("next", int16);
            var dump = new StringWriter();
            memory.Dump(dump);

            var lines = dump.ToString().Split(Environment.NewLine);
            Assert.Contains("[6.0 (48)]/[6.0 (48)]: next : INT", lines);
            // The size counts up to the end of next: (48 + 16) / 8 = 8 bytes.
            Assert.Contains("Size [bytes]: 8", lines);
        }
    }
}
