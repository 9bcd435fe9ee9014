/*
 * Checks that AxExchangeBinaryWriter and AxExchangeBinaryReader round-trip instruction exchange
 * calls. A fixed sequence covering every IMC7plusExchange2 method is recorded directly and is also
 * written to a stream. The stream is then read back into a second recorder, and both call lists
 * must match. An unknown leading tag must be rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AX.MC7plus.BinaryExchange;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class BinaryExchangeTests
    {
        /// <summary>
        /// Records every exchange call as its method name and argument values.
        /// </summary>
        public class Recorder : DispatchProxy
        {
            public List<string> Calls { get; } = new List<string>();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Byte arrays are rendered as hex, so long immediates compare by content rather
                // than by reference.
                Calls.Add(targetMethod.Name + "(" + string.Join(",", args.Select(a => a is byte[] b ? Convert.ToHexString(b) : a.ToString())) + ")");
                return null;
            }
        }

        private static (IMC7plusExchange2 Exchange, Recorder Recorder) CreateRecorder()
        {
            var exchange = DispatchProxy.Create<IMC7plusExchange2, Recorder>();
            // The proxy object is itself the Recorder instance, so its Calls list holds what the
            // calls through the interface appended.
            return (exchange, (Recorder)(object)exchange);
        }

        /// <summary>
        /// Uses edge values such as a DB number of -1, ulong.MaxValue and a 0xFF byte, so the
        /// encoding is exercised at its limits.
        /// </summary>
        private static void WriteAllCalls(IMC7plusExchange2 output)
        {
            output.BeginInstruction(7, (PlusOperator)3, (PlusCondition)2, true, false, true, false, true, false);
            output.AddType((PlusType)5);
            output.AddDirectNative(1, (Scope)4, (Location)6, 9);
            output.AddDirectArea(2, (Area)8, 1024);
            output.AddDirectDB(3, (Area)9, -1, 16);
            output.AddImmediate(4, (PlusType)11, ulong.MaxValue);
            output.AddImmediateLong(5, (PlusType)12, new byte[] { 1, 2, 3, 0xFF });
            output.AddIndirect(6, true, false, (Scope)2, 3, 64);
            output.AddIndirect(8, false, true, (Scope)3, 4, (Scope)5, (Location)2, 7);
        }

        [Fact]
        public void WrittenStreamReplaysTheSameCalls()
        {
            var (expected, expectedCalls) = CreateRecorder();
            WriteAllCalls(expected);
            using var stream = new MemoryStream();
            // The writer is never flushed or disposed: it writes through.
            WriteAllCalls(new AxExchangeBinaryWriter(stream));

            var (actual, actualCalls) = CreateRecorder();
            AxExchangeBinaryReader.Read(new MemoryStream(stream.ToArray()), actual);

            // Nine calls confirm that every method, including both AddIndirect overloads, was
            // recorded.
            Assert.Equal(9, expectedCalls.Calls.Count);
            Assert.Equal(expectedCalls.Calls, actualCalls.Calls);
        }

        [Fact]
        public void UnknownTagIsRejected()
        {
            var (output, _) = CreateRecorder();
            Assert.Throws<InvalidDataException>(() => AxExchangeBinaryReader.Read(new MemoryStream(new byte[] { 0xEE }), output));
        }
    }
}
