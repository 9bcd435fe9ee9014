/*
 * Builds small debuggable modules with Mc7PlusBuilder and parses the debuginfo.dat stream they
 * write into a DIContainer. The first test attaches scalar type, global, function and parameter
 * entries plus one instruction location. It then checks block numbers, types, scopes, addresses,
 * lifetimes and the code location. The second test checks that a block no path reaches still lets
 * a local variable get lifetimes.
 */
using System.Linq;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class DebugInfoTests
    {
        [Fact]
        public void DebuggableModuleWritesFunctionsVariablesAndCodeLocations()
        {
            var streams = new MemoryStreamFactory();
            var module = new Mc7PlusBuilder(streams, new BuilderParams { PlcTarget = PlcTarget.None, GenerateDebuggableCode = true })
                .AddModule(new FullyQualifiedName("T"));
            var ts = module.TypeSystem;
            module.CreateGlobalVariable("T.g", ts.Int16);
            // Inc takes an INT v and returns an INT through the named value Inc.
            var inc = module.AddFunction("T.Inc", new Parameter(ts.Int16, "Inc", ParameterDirection.Return, ParameterPassing.ByValue),
                new[] { new Parameter(ts.Int16, "v", ParameterDirection.In, ParameterPassing.ByValue) });
            var main = module.AddEntryFunction("T.Main", Scheduling.Cyclic());
            // The block builder exists before the debug info is attached to its function.
            var body = inc.CreateBasicBlockBuilder();
            // The third argument is the line that the code location must report.
            var at = new DebugLocation("t.st", new byte[] { 1 }, 3, 1);
            var root = module.GetDebugInfoBuilder().GetRootScope();
            root.AddScalarDI(ts.Int16, "INT");
            root.AddGlobalVariableDI("T.g", ts.Int16, at);
            // The parameter is added to the function entry before Build is called on it.
            var incInfo = root.AddFunctionDI(inc, at);
            incInfo.AddParameterDI("v", ts.Int16, at);
            incInfo.Build();
            root.AddFunctionDI(main, at).Build();
            // Only this instruction gets a location, so the container holds exactly one code
            // location.
            body.SetCurrentInstructionLocation(at);
            body.CreateAssign(ts.Int16, inc.CreateNamedValue("Inc", ts.Int16), inc.CreateNamedValue("v", ts.Int16));
            body.CreateReturn();
            inc.AddBasicBlock(body.Build());
            ((IFinishable)inc).Finish();
            var mainBody = main.CreateBasicBlockBuilder();
            mainBody.CreateReturn();
            main.AddBasicBlock(mainBody.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();

            var container = DIContainer.Parser.ParseFrom(streams.GetStream("debuginfo.dat"));

            var functions = container.Functions.ToDictionary(f => f.Name);
            // Inc becomes FC 1 and the cyclic entry function becomes OB 123.
            Assert.Equal((DIBlock.Types.BlockType.Fc, 1u), (functions["Inc"].Block.BlockType, functions["Inc"].Block.BlockNr));
            Assert.Equal((DIBlock.Types.BlockType.Ob, 123u), (functions["Main"].Block.BlockType, functions["Main"].Block.BlockNr));
            var intType = container.BasicTypes.Single(t => t.Name == "INT").Id;
            var global = container.Variables.Single(v => v.Name == "T.g");
            Assert.Equal(intType, global.Type);
            // The global's direct address names the number of the module's TGlobalVariablesDB
            // block.
            Assert.Equal(container.Blocks.Single(b => b.Name == "TGlobalVariablesDB").BlockNr, global.DirectAddress.Db);
            var parameter = container.Variables.Single(v => v.Name == "v");
            Assert.Equal((intType, functions["Inc"].Id), (parameter.Type, parameter.Scope));
            // Parameter v is addressed through a native slot of kind Address and is scoped to Inc.
            Assert.Equal(DINativeAddress.Types.SlotKind.Address, parameter.NativeAddress.SlotKind);
            Assert.NotEmpty(parameter.Lifetimes);
            var codeLocation = Assert.Single(container.CodeLocations);
            Assert.Equal((functions["Inc"].Id, 3), (codeLocation.Scope, codeLocation.Location.Line));
            // The code location carries a code address greater than zero.
            Assert.True(codeLocation.Sac > 0);
        }

        [Fact]
        public void UnreachableBlockDoesNotStopLifetimes()
        {
            var streams = new MemoryStreamFactory();
            var module = new Mc7PlusBuilder(streams, new BuilderParams { PlcTarget = PlcTarget.None, GenerateDebuggableCode = true })
                .AddModule(new FullyQualifiedName("T"));
            var ts = module.TypeSystem;
            var main = module.AddEntryFunction("T.Main", Scheduling.Cyclic());
            var a = main.CreateNamedValue("a", ts.Int16);
            var at = new DebugLocation("t.st", new byte[] { 1 }, 3, 1);
            var info = module.GetDebugInfoBuilder().GetRootScope().AddFunctionDI(main, at);
            info.AddLocalVariableDI("a", ts.Int16, at);
            info.Build();
            // Nothing reaches the block after the assembler's return.
            main.AddBasicBlock(main.CreateAssemblerBlock("RET;"));
            var body = main.CreateBasicBlockBuilder();
            body.SetCurrentInstructionLocation(at);
            body.CreateAssign(ts.Int16, a, main.CreateImmediate(ts.Int16, new byte[] { 1, 0 }));
            body.CreateReturn();
            main.AddBasicBlock(body.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();

            var container = DIContainer.Parser.ParseFrom(streams.GetStream("debuginfo.dat"));
            // a still gets lifetimes, although its only assignment lies in the unreachable block.
            Assert.NotEmpty(container.Variables.Single(v => v.Name == "a").Lifetimes);
        }
    }
}
