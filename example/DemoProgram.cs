/*
 * Builds a small demo program through the builder interface: a Point structure, two globals, a
 * Scale function that multiplies and clamps, an assembler function that calls Scale, and a cyclic
 * entry Main that calls Scale and increments counter. BuildClient declares the same Scale as
 * extern and calls it, taking its parameters from ScaleSignature so that both sides agree. Each
 * function gets its blocks added and is finished before the module is finished last. When debug
 * info is requested, Describe runs before any body is built, and At gives every statement its
 * source line.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace AX.MC7plus.Example
{
    /// <summary>The small program the example host builds, as a front end would.</summary>
    internal static class DemoProgram
    {
        /// <summary>Parameters of Demo.Scale, shared by its definition and its extern declaration.</summary>
        private static (Parameter ret, Parameter[] parameters) ScaleSignature(ITypeSystem ts) =>
            (new Parameter(ts.Int16, "Scale", ParameterDirection.Return, ParameterPassing.ByValue),
             new[]
             {
                 new Parameter(ts.Int16, "value", ParameterDirection.In, ParameterPassing.ByValue),
                 new Parameter(ts.Int16, "factor", ParameterDirection.In, ParameterPassing.ByValue)
             });

        /// <summary>
        /// Immediates are raw bytes; BitConverter gives a short's two bytes in machine order, e.g.
        /// 100 becomes 0x64, 0x00 on little-endian.
        /// </summary>
        private static IValue Int(IFunction function, ITypeSystem ts, short value) =>
            function.CreateImmediate(ts.Int16, BitConverter.GetBytes(value));

        public static void Build(IModule module, bool describeDebugInfo)
        {
            var ts = module.TypeSystem;
            var pointBuilder = ts.CreateStructuredTypeBuilder("Demo.Point");
            pointBuilder.AddMember("x", ts.Int16).AddMember("y", ts.Int16);
            var point = pointBuilder.Build();
            ts.AddType(point);
            // counter starts at 5 and origin has no initializer; the first Main run computes
            // Scale(5, 2) = 10, so origin.x becomes 10 and counter becomes 6.
            var counter = module.CreateGlobalVariable("Demo.counter", ts.Int16,
                ts.CreateScalarInitializer(ts.Int16, BitConverter.GetBytes((short)5)));
            var origin = module.CreateGlobalVariable("Demo.origin", point);

            var (ret, parameters) = ScaleSignature(ts);
            var scale = module.AddFunction("Demo.Scale", ret, parameters);
            var main = module.AddEntryFunction("Demo.Main", Scheduling.Cyclic());
            // Named values belong to one function, so product is made on scale and tmp on main.
            var product = scale.CreateNamedValue("product", ts.Int16);
            var tmp = main.CreateNamedValue("tmp", ts.Int16);
            if (describeDebugInfo)
            {
                Describe(module, point, scale, main);
            }

            // Scale := value * factor, at most 100.
            var entry = scale.CreateBasicBlockBuilder();
            var limit = scale.CreateBasicBlockBuilder();
            var keep = scale.CreateBasicBlockBuilder();
            var exit = scale.CreateBasicBlockBuilder();
            entry.SetCurrentInstructionLocation(At(2));
            entry.CreateAssign(ts.Int16, product, entry.CreateMul(ts.Int16,
                scale.CreateNamedValue("value", ts.Int16), scale.CreateNamedValue("factor", ts.Int16)));
            // E.g. value 60 and factor 2 give product 120 > 100, so limit sets Scale to 100; 30
            // and 2 give 60, which keep returns as is.
            entry.CreateIfThenElse(entry.CreateCompareGreaterThan(ts.Int16, product, Int(scale, ts, 100)), limit.Label, keep.Label);
            scale.AddBasicBlock(entry.Build());
            limit.SetCurrentInstructionLocation(At(3));
            // The return value is written through a named value called like the function, the name
            // its return parameter has in ScaleSignature.
            limit.CreateAssign(ts.Int16, scale.CreateNamedValue("Scale", ts.Int16), Int(scale, ts, 100));
            limit.CreateGoto(exit.Label);
            scale.AddBasicBlock(limit.Build());
            keep.SetCurrentInstructionLocation(At(4));
            keep.CreateAssign(ts.Int16, scale.CreateNamedValue("Scale", ts.Int16), product);
            keep.CreateGoto(exit.Label);
            scale.AddBasicBlock(keep.Build());
            // Both branches jump here, so this block holds the only return of Scale.
            exit.CreateReturn();
            scale.AddBasicBlock(exit.Build());
            ((IFinishable)scale).Finish();

            // Assembler: a move, the call of Scale through the callee list, a no-op.
            var scaleName = new FullyQualifiedName("Demo.Scale");
            var asm = module.AddFunction("Demo.Asm");
            // The callee list entry is named by mangling Scale's name with the same parameters as
            // its definition, so it names the function built above.
            asm.AddBasicBlock(asm.CreateAssemblerBlock(
                $"PRE_CALLEE_LIST '{Mangling.MangleFunction(ref scaleName, parameters)}' BLOCK_FC; END_PRE\n" +
                "MOVE INT, INT 7, GLOBAL SLOT16 0;\nCALL WORD, WORD 0, BLOCK_FC 0;\nNOP;"));
            // The assembler text holds no return, so a separate block ends the function.
            var done = asm.CreateBasicBlockBuilder();
            done.CreateReturn();
            asm.AddBasicBlock(done.Build());
            ((IFinishable)asm).Finish();

            // origin.x := Scale(counter, 2); counter := counter + 1;
            var body = main.CreateBasicBlockBuilder();
            body.SetCurrentInstructionLocation(At(7));
            // Arguments are matched by parameter name; the call's result goes to tmp first and is
            // then stored into origin.x.
            body.CreateAssign(ts.Int16, tmp, body.CreateCall(scale,
                new[] { new Argument("value", counter), new Argument("factor", Int(main, ts, 2)) }));
            body.CreateAssign(ts.Int16, body.CreateMemberAccess(point, origin, "x"), tmp);
            body.SetCurrentInstructionLocation(At(8));
            body.CreateAssign(ts.Int16, counter, body.CreateAdd(ts.Int16, counter, Int(main, ts, 1)));
            body.CreateReturn();
            main.AddBasicBlock(body.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();
        }

        /// <summary>A module that calls Demo.Scale from the library of an earlier run.</summary>
        public static void BuildClient(IModule module)
        {
            var ts = module.TypeSystem;
            var result = module.CreateGlobalVariable("App.result", ts.Int16);
            var (ret, parameters) = ScaleSignature(ts);
            // An extern declaration gets no body; its parameters come from ScaleSignature so they
            // match the library's definition.
            var scale = module.AddExternFunction("Demo.Scale", ret, parameters);
            var main = module.AddEntryFunction("App.Main", Scheduling.Cyclic());
            var body = main.CreateBasicBlockBuilder();
            // 3 * 4 = 12 stays under the limit of 100, so result becomes 12.
            body.CreateAssign(ts.Int16, result, body.CreateCall(scale,
                new[] { new Argument("value", Int(main, ts, 3)), new Argument("factor", Int(main, ts, 4)) }));
            body.CreateReturn();
            main.AddBasicBlock(body.Build());
            ((IFinishable)main).Finish();
            ((IFinishable)module).Finish();
        }

        /// <summary>
        /// Every location lies in demo.st at column 1 with the same byte array; only the line
        /// varies.
        /// </summary>
        private static DebugLocation At(int line) => new DebugLocation("demo.st", new byte[] { 1, 2, 3, 4 }, line, 1);

        /// <summary>Tells the debug-info builder about types, variables and functions before any body is built.</summary>
        private static void Describe(IModule module, IType point, IFunction scale, IFunction main)
        {
            var ts = module.TypeSystem;
            var root = module.GetDebugInfoBuilder().GetRootScope();
            root.AddScalarDI(ts.Int16, "INT");
            var demo = root.AddNamespaceDI("Demo");
            var pointInfo = demo.AddStructDI(point, At(1));
            pointInfo.AddMemberDI("x", At(1));
            pointInfo.AddMemberDI("y", At(1));
            // Each DI builder is closed with Build only after all its members, parameters, return
            // and locals are added.
            pointInfo.Build();
            demo.AddGlobalVariableDI("Demo.counter", ts.Int16, At(1));
            demo.AddGlobalVariableDI("Demo.origin", point, At(1));
            var scaleInfo = demo.AddFunctionDI(scale, At(2));
            scaleInfo.AddParameterDI("value", ts.Int16, At(2));
            scaleInfo.AddParameterDI("factor", ts.Int16, At(2));
            scaleInfo.AddReturnDI("Scale", ts.Int16, At(2));
            scaleInfo.AddLocalVariableDI("product", ts.Int16, At(2));
            scaleInfo.Build();
            var mainInfo = demo.AddFunctionDI(main, At(6));
            mainInfo.AddLocalVariableDI("tmp", ts.Int16, At(6));
            mainInfo.Build();
        }
    }
}
