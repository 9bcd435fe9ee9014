/*
 * Tests assembler blocks inside builder functions. Their text becomes exchange instructions, and
 * their block-local callee indices are renumbered into the function's callee list. Those callees
 * then appear in the loadable output. A text with an error makes CreateAssemblerBlock throw a
 * BuilderException that carries the assembler's located message.
 */
using System.Linq;
using System.Reflection;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Code;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class InlineAssemblerTests
    {
        [Fact]
        public void AssemblerBlocksBecomeInstructionsAndTheirCalleesCalleesOfTheFunction()
        {
            var streams = new MemoryStreamFactory();
            IModule module = new Mc7PlusBuilder(streams, new BuilderParams { PlcTarget = PlcTarget.None }).AddModule("M");
            // Builds two trivial functions, M.First and M.Second, to serve as callees.
            var callees = new[] { "M.First", "M.Second" }.Select(name =>
            {
                var function = module.AddFunction(name);
                var body = function.CreateBasicBlockBuilder();
                body.CreateReturn();
                function.AddBasicBlock(body.Build());
                ((IFinishable)function).Finish();
                return (IMC7plusFunction)function;
            }).ToList();
            var asm = module.AddFunction("M.Asm");
            // Each text calls its callee at index 0; the second one is index 1 of the function's callee list.
            var blocks = callees.Select(callee => asm.CreateAssemblerBlock(
                $"PRE_CALLEE_LIST '{callee.Symbol.Text}' BLOCK_FC; END_PRE\nNOP;\nCALL WORD, WORD 0, BLOCK_FC 0;")).ToList();
            var recorder = DispatchProxy.Create<IMC7plusExchange2, BinaryExchangeTests.Recorder>();
            ((BasicBlock)blocks[1]).WriteTo(recorder);
            blocks.ForEach(asm.AddBasicBlock);
            var exit = asm.CreateBasicBlockBuilder();
            exit.CreateReturn();
            asm.AddBasicBlock(exit.Build());
            ((IFinishable)asm).Finish();
            ((IFinishable)module).Finish();

            // After the block's label.
            Assert.Equal(new[] { "BeginInstruction(0,NOP,None,False,False,False,False,False,False)",
                "BeginInstruction(0,CALL,None,False,False,False,False,False,False)", "AddType(WORD)",
                "AddImmediate(0,WORD,0)", "AddImmediate(0,BLOCK_FC,1)" }, ((BinaryExchangeTests.Recorder)(object)recorder).Calls.Skip(3));
            // The loadable lists both callees by block type and number, FC 1 and FC 2.
            Assert.Equal(new[] { "Fc 1", "Fc 2" }, LoadableTests.Block(streams, "M.Asm").GetProperty("callees").EnumerateArray()
                .Select(c => $"{c.GetProperty("type").GetString()} {c.GetProperty("number").GetUInt32()}"));
        }

        [Fact]
        public void BlockWithAnErrorFailsWithTheAssemblersMessage()
        {
            var function = new Mc7PlusBuilder(new MemoryStreamFactory(), new BuilderParams()).AddModule("M").AddFunction("M.F");

            var error = Assert.Throws<BuilderException>(() => function.CreateAssemblerBlock("NOP;\nMOVE INT, INT 7;"));

            Assert.Contains("line 2 col 1: Too much or too few operands for mnemonic 'MOVE'", error.Message);
        }
    }
}
