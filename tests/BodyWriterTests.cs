/*
 * Tests BodyWriter, which writes a finished function's body as exchange calls and returns its
 * packed call signature and optimization info. Also tests the control-flow graph builder and the
 * CSI MAC. BuildFunction builds a module with one function whose only block returns, finishing the
 * function before the module, and WriteBody passes the function through BodyWriter into a
 * recording proxy. The tests compare a freshly built function with one read back from its library
 * file, check how a JMP_OUT is linked, and check that the MAC restarts after GetMac.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Exchange.CFG;
using AX.Target.MC7plus.Reader.Library;
using AX.Target.MC7plus.Writer;
using AX.Target.MC7plus.Writer.BlockSignature;
using Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.PlusOptimizer.Interop;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class BodyWriterTests
    {
        /// <summary>
        /// Returns the stream factory as well, so library output such as F.pfc can be read back.
        /// </summary>
        private static (IMC7plusFunction Function, MemoryStreamFactory Streams) BuildFunction(BuilderParams builderParams)
        {
            var streams = new MemoryStreamFactory();
            IModule module = new Mc7PlusBuilder(streams, builderParams).AddModule(new FullyQualifiedName("Demo"));
            IFunction function = module.AddFunction(new FullyQualifiedName("F"));
            var basicBlockBuilder = function.CreateBasicBlockBuilder();
            basicBlockBuilder.CreateReturn();
            function.AddBasicBlock(basicBlockBuilder.Build());
            ((IFinishable)function).Finish();
            ((IFinishable)module).Finish();
            return ((IMC7plusFunction)function, streams);
        }

        private static (List<string> Calls, byte[] Signature, byte[] OptiInfo) WriteBody(IMC7plusFunction function, BuilderParams builderParams)
        {
            var output = DispatchProxy.Create<IMC7plusExchange2, BinaryExchangeTests.Recorder>();
            // Write sends the body to output and returns the packed signature and the optimization
            // bytes; the last constructor argument is null here.
            var (signature, optiInfo) = new BodyWriter(new Factory(), new MC7PlusOptimizerFactory(), builderParams, null).Write(function, output);
            return (((BinaryExchangeTests.Recorder)(object)output).Calls, signature, optiInfo);
        }

        [Fact]
        public void WritesTheBlocksAndReturnsThePackedCallSignature()
        {
            var builderParams = new BuilderParams { GenerateDebuggableCode = true };
            var (function, _) = BuildFunction(builderParams);

            var (calls, signature, optiInfo) = WriteBody(function, builderParams);

            Assert.Contains(calls, c => c.StartsWith("BeginInstruction"));
            // The packed signature is 56 bytes for this parameterless function and unpacks to the
            // function's own signature.
            Assert.Equal(56, signature.Length);
            Assert.Equal(function.Signature, CallSignatureData.Unpack(signature).FunctionSignature);
            Assert.Equal(new byte[] { 1, 0, 0, 0, (byte)Optimizations.Full }, optiInfo);
        }

        [Fact]
        public void LibraryFunctionIsWrittenAsStored()
        {
            var builderParams = new BuilderParams { CompileToLib = true };
            var (function, streams) = BuildFunction(builderParams);
            var expected = WriteBody(function, builderParams);

            // CompileToLib makes the module write F.pfc. The function read back from that file
            // must write exactly the same calls, signature and optimization bytes.
            var libraryFunction = LibraryFunctionReader.ReadFunction(streams.GetStream("F.pfc"), ((Function)function).Symbol);
            var actual = WriteBody(libraryFunction, builderParams);

            Assert.Equal(expected.Calls, actual.Calls);
            Assert.Equal(expected.Signature, actual.Signature);
            Assert.Equal(expected.OptiInfo, actual.OptiInfo);
        }

        [Fact]
        public void JumpOutReturnsToTheBlockAfterAJumpThatOpensABlock()
        {
            var buffer = new BufferedExchanger();
            // The same buffer is passed for both constructor arguments.
            var cfgBuilder = new ControlFlowGraphBuilder(buffer, buffer);
            // The body starts with a jump through slot 7 to label 1, whose block jumps out through slot 7.
            foreach (var (op, operands) in new[] { (PlusOperator.JMP, new ulong[] { 7, 1 }), (PlusOperator.DESTINATION, new ulong[] { 2 }),
                         (PlusOperator.RET, new ulong[0]), (PlusOperator.DESTINATION, new ulong[] { 1 }), (PlusOperator.JMP_OUT, new ulong[] { 7 }) })
            {
                cfgBuilder.BeginInstruction(0, op, PlusCondition.None, false, false, false, false, false, false);
                foreach (var operand in operands)
                {
                    cfgBuilder.AddImmediate(0, PlusType.ULINT, operand);
                }
            }

            // The JMP_OUT through slot 7 is linked only to block 2, the block that follows the JMP
            // that used slot 7.
            Assert.Equal(new[] { 2 }, cfgBuilder.BuildControlFlowGraph().GetBlock(1).Successors.Select(b => b.Id));
        }

        [Fact]
        public void MacCoversTheStreamsOfTheCurrentBlockOnly()
        {
            var key = new byte[] { 1, 2, 3 };
            var csiFactory = new CsiFactory(new Factory());
            // With KeyProvidedAsIs, the given bytes serve directly as the HMAC-SHA256 key, as the
            // final assertion shows.
            csiFactory.Initialize(new KeyKeeper(), PlcTarget.KeyProvidedAsIs, key);
            using (var csiStream = csiFactory.CreateCsiStream(new MemoryStream()))
            {
                csiStream.Write(new byte[] { 9, 9 });
            }

            // GetMac closes the current MAC. Its result is discarded here, and the next stream
            // starts a new MAC.
            csiFactory.GetMac();
            using (var csiStream = csiFactory.CreateCsiStream(new MemoryStream()))
            {
                csiStream.Write(new byte[] { 7 });
            }

            // Only the byte written after GetMac is covered; the first stream's 9, 9 is not.
            Assert.Equal(HMACSHA256.HashData(key, new byte[] { 7 }), csiFactory.GetMac());
        }
    }
}
