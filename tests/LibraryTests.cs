/*
 * Checks that a function compiled into a library can be called from another module, and that a
 * library with an incompatible ABI version is refused. The library build writes its output into a
 * MemoryStreamFactory. StreamLibrary hands those streams to a second builder through
 * BuilderParams.Libraries. The link test therefore finishes the library before it creates the app
 * builder. It then reads the app's loadable.json to find the library function listed as a block of
 * its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class LibraryTests
    {
        /// <summary>An ILibrary over the streams a library build wrote.</summary>
        private sealed class StreamLibrary : ILibrary
        {
            /// <summary>
            /// Streams written by an earlier library build; this wrapper only reads them.
            /// </summary>
            private readonly MemoryStreamFactory streams;

            public StreamLibrary(MemoryStreamFactory streams) => this.streams = streams;

            public string Name => "lib";

            /// <summary>
            /// Only names present in Streams are opened; any other name yields null.
            /// </summary>
            public Stream OpenResource(string name) => streams.Streams.ContainsKey(name) ? streams.GetStream(name) : null;
        }

        /// <summary>
        /// Built from the given type system, so the library and the caller each get parameters of
        /// their own Int16. Both sides must declare the same shape: an Int16 return named Twice and
        /// one Int16 by-value input named value.
        /// </summary>
        private static (Parameter, Parameter[]) Signature(ITypeSystem ts) =>
            (new Parameter(ts.Int16, "Twice", ParameterDirection.Return, ParameterPassing.ByValue),
             new[] { new Parameter(ts.Int16, "value", ParameterDirection.In, ParameterPassing.ByValue) });

        [Fact]
        public void LibraryFunctionIsLinkedIntoLoadableOfCaller()
        {
            var libStreams = new MemoryStreamFactory();
            // CompileToLib is set only on this builder; the app builder below omits it and names
            // the library instead.
            var lib = new Mc7PlusBuilder(libStreams, new BuilderParams { PlcTarget = PlcTarget.None, CompileToLib = true }).AddModule("Lib");
            var (ret, parameters) = Signature(lib.TypeSystem);
            var twice = lib.AddFunction("Lib.Twice", ret, parameters);
            var block = twice.CreateBasicBlockBuilder();
            var value = twice.CreateNamedValue("value", lib.TypeSystem.Int16);
            // The body sets the return value Twice to value + value, so the call with 3 below
            // would produce 6.
            block.CreateAssign(lib.TypeSystem.Int16, twice.CreateNamedValue("Twice", lib.TypeSystem.Int16), block.CreateAdd(lib.TypeSystem.Int16, value, value));
            block.CreateReturn();
            twice.AddBasicBlock(block.Build());
            ((IFinishable)twice).Finish();
            ((IFinishable)lib).Finish();
            // The library build must have written a stream for the function under its qualified
            // name; StreamLibrary serves these streams to the app builder later.
            Assert.Contains("Lib.Twice.pfc", libStreams.Streams.Keys);

            var appStreams = new MemoryStreamFactory();
            // The app builder reads the library through StreamLibrary over libStreams, so the
            // library module must already be finished.
            var app = new Mc7PlusBuilder(appStreams, new BuilderParams { PlcTarget = PlcTarget.None, Libraries = new[] { new StreamLibrary(libStreams) } }).AddModule("App");
            var ts = app.TypeSystem;
            (ret, parameters) = Signature(ts);
            // The extern declaration uses the same qualified name as the library function, and the
            // loadable below must list a block of that name.
            var extern_ = app.AddExternFunction("Lib.Twice", ret, parameters);
            var main = app.AddEntryFunction("App.Main", Scheduling.Cyclic());
            var body = main.CreateBasicBlockBuilder();
            body.CreateAssign(ts.Int16, app.CreateGlobalVariable("App.result", ts.Int16), body.CreateCall(extern_,
                new[] { new Argument("value", main.CreateImmediate(ts.Int16, BitConverter.GetBytes((short)3))) }));
            body.CreateReturn();
            main.AddBasicBlock(body.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)app).Finish();

            // The caller writes the arguments into the callee's parameters, as for a call of an own function.
            Assert.All(((ExternFunction)extern_).CallParameters, p => Assert.Equal(Scope.Caller, p.CallSlot.Scope));
            // Every block of the app's loadable is in this array, including the one taken from the
            // library.
            var blocks = JsonDocument.Parse(appStreams.GetStream("loadable.json")).RootElement.GetProperty("blocks").EnumerateArray().ToList();
            var fc = blocks.Single(b => b.GetProperty("name").GetString() == "Lib.Twice");
            var ob = blocks.Single(b => b.GetProperty("name").GetString() == "App.Main");
            Assert.Equal("FC", fc.GetProperty("kind").GetString());
            // Main's callee entry must point at the FC by type and by the number the FC received
            // in this loadable.
            Assert.Contains(ob.GetProperty("callees").EnumerateArray(), c => c.GetProperty("type").GetString() == "Fc"
                && c.GetProperty("number").GetInt32() == fc.GetProperty("number").GetInt32());
        }

        [Fact]
        public void LibraryOfNewerAbiMajorIsRefused()
        {
            var streams = new MemoryStreamFactory();
            // Only a target meta resource is written into the library's streams, with ABI major 3
            // and no code.
            streams.Create("target-meta-mc7p.json").Write(Encoding.UTF8.GetBytes("{\"AbiVersion\":\"3.0.0\",\"LanguageLevel\":1}"));
            var builder = new Mc7PlusBuilder(new MemoryStreamFactory(),
                new BuilderParams { PlcTarget = PlcTarget.None, Libraries = new[] { new StreamLibrary(streams) } });

            // The ABI check happens when a module is added, not when the builder is constructed.
            var e = Assert.Throws<BuilderException>(() => builder.AddModule("App"));

            // The message names the library by StreamLibrary.Name and compares its version with
            // the builder's own.
            Assert.Equal("ABI version '3.0.0' of library 'lib' is incompatible with this ABI version '2.2.0'.", e.Message);
        }
    }
}
