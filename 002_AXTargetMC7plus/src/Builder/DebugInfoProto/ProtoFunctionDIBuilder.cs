/*
 * Collects debug information for one function. Parameter, return, this and local variable
 * registrations are checked and buffered, while static and retentive variables become DIVariable
 * records at once and are linked through their linker symbol. Build then creates the block and
 * function records in the shared debug container and gives the buffered locals and statics their
 * ids and function scope. When debuggable code is requested, Build also passes the locals, paired
 * with their MC7plus values, to a new code-body builder attached to the function. Build reads the
 * buffered lists, so every registration must come before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using Google.Protobuf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    [SuppressMessage("ReSharper", "SA1600", Justification = "Internal stuff - doc will follow.")]
    [SuppressMessage("ReSharper", "SA1601", Justification = "Internal stuff - doc will follow.")]
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class ProtoFunctionDIBuilder : IFunctionDIBuilder
    {
        /// <summary>
        /// Gets function the debug information is attached to.
        /// </summary>
        [NotNull]
        protected IMC7plusFunction Function { get; }

        /// <summary>
        /// Gets module the debug information is attached to.
        /// </summary>
        [NotNull]
        protected IMC7plusModule Module { get; }

        /// <summary>
        /// Gets debug location of the function in the corresponding SCL source.
        /// </summary>
        [NotNull]
        protected DebugLocation DebugLocation { get; }

        /// <summary>
        /// Gets debug context of this function.
        /// </summary>
        [NotNull]
        protected ProtoDebugContext DebugContext { get; }

        /// <summary>
        /// Gets DI entity all subsequent DI belongs to.
        /// </summary>
        /// <remarks>
        /// In this context a DI entity is a file for now, but can be namespaces too. This way all source files
        /// form a tree where each source file resides in the tree. The leaves of the tree are source files.
        /// </remarks>
        [CanBeNull]
        protected DINamespace Scope { get; }

        /// <summary>
        /// Gets function debug info within the current Protobuf debug container.
        /// </summary>
        protected DIFunction DIFunction { get; private set; }

        /// <summary>
        /// Gets a value indicating whether code debug information should be generated.
        /// </summary>
        protected bool GenerateDebuggableCode { get; }

        /// <summary>
        /// Records are created when the variable is added, but their Id and Scope are filled in
        /// only when Build runs, because the function id does not exist before then.
        /// </summary>
        private List<DIVariable> StaticVariables { get; } = new List<DIVariable>();

        /// <summary>
        /// Holds parameters, the return value, this and locals in registration order. Each value is
        /// resolved by name when it is added, and converted to an MC7plus value only in Build.
        /// </summary>
        protected List<(string name, IType type, DebugLocation location, IValue value, DIFlag flag)> LocalVariables { get; } =
            new List<(string, IType, DebugLocation, IValue, DIFlag)>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtoFunctionDIBuilder" /> class.
        /// </summary>
        public ProtoFunctionDIBuilder(
            [NotNull] ProtoDebugContext debugContext,
            [CanBeNull] DINamespace scope,
            [NotNull] IMC7plusFunction function,
            [NotNull] IMC7plusModule module,
            [NotNull] DebugLocation debugLocation,
            bool generateDebuggableCode)
        {
            Function = function;
            Module = module;
            DebugLocation = debugLocation;
            GenerateDebuggableCode = generateDebuggableCode;
            DebugContext = debugContext;
            Scope = scope;
        }

        public virtual void AddThisDI(string name, IType type)
        {
            // The this parameter has no source location and is flagged Optimized.
            // ProtoMethodDIBuilder overrides this method so it can also remember the name.
            AddParameter(name, type, DebugLocation.None, DIFlag.Optimized);
        }

        public void AddReturnDI(string name, IType type, [NotNull] DebugLocation location)
        {
            AddParameter(name, type, location, DIFlag.None);
        }

        public void AddParameterDI(string name, IType type, [NotNull] DebugLocation location)
        {
            AddParameter(name, type, location, DIFlag.None);
        }

        protected void AddParameter(string name, IType type, DebugLocation location, DIFlag flag)
        {
            // Both parameters and the return value are resolved through
            // GetCallParameterWithReturn, and the block slot is taken as their value.
            AddLocalDebuggableVariable(name, type, location,
                varName => Function.GetCallParameterWithReturn(varName).BlockSlot,
                flag);
        }

        public void AddLocalVariableDI(string name, IType type, DebugLocation location)
        {
            // Locals are resolved through the function's named values rather than its call
            // parameters.
            AddLocalDebuggableVariable(name, type, location,
                varName => Function.GetNamedValue(varName));
        }

        private void AddLocalDebuggableVariable(
            string name,
            IType type,
            DebugLocation location,
            Func<string, IValue> resolveValue,
            DIFlag flag = DIFlag.None)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            // The resolver runs only after the null checks, so a null name fails with
            // ArgumentNullException before any lookup.
            IValue value = resolveValue(name);
            if (value == null)
            {
                // A name the function does not know is rejected here, instead of later in Build.
                throw new BuilderException(
                    $"Unknown local variable '{name}' in DI creation for function '{Function.Name}'.");
            }

            LocalVariables.Add((name, type, location, value, flag));
        }

        public void AddStaticVariableDI(string name, IType type, DebugLocation location)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            // Static storage is expected to be a Pointer, and the direct cast throws if the named
            // value is some other kind. The pointer's type gives the debug type, and its address
            // symbol gives the linkage below.
            Pointer pointerValue = (Pointer)Function.GetNamedValue(name);
            DIVariable variable = new DIVariable
            {
                Name = name,
                Type = pointerValue?.Type.TypeDebugInfoRef.ToProto(),
                Location = DebugContext.CreateSourceLocation(location)
            };
            StaticVariables.Add(variable);

            // Embed variable debug information and link it to the global variable source code entity
            LinkerSymbol symbol = pointerValue.Address.Symbol.Value;
            DebugContext.AddElementWithExternLinkage(in symbol, variable);
        }

        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location)
        {
            // Retentive variables get exactly the same record as static ones, and nothing here
            // marks them as retentive.
            AddStaticVariableDI(name, type, location);
        }

        public void Build()
        {
            // Add block debug information
            var block = new DIBlock
            {
                Id = DebugContext.GetNextId(),
                Name = Function.Name.ToString(),
                BlockType = Function.BlockType.ToProto(),
                Signature = ByteString.CopyFrom(Function.Signature)
            };

            // Ids come from the context's counter in call order, so the block id comes before the
            // function id. BlockRef lets ProtoFunctionCodeDIBuilder.SetCodeSignature find the
            // matching block in the container later.
            DIFunction = new DIFunction
            {
                Location = DebugContext.CreateSourceLocation(DebugLocation),
                Id = DebugContext.GetNextId(),
                Name = Function.Name.LocalName,
                Scope = Scope?.Id,
                Block = block,
                BlockRef = block.Id
            };
            DebugContext.Container.Blocks.Add(block);
            DebugContext.Container.Functions.Add(DIFunction);

            // Provide delayed linkage since we cannot set code signature yet
            LinkerSymbol functionSymbol = Function.Symbol;
            // ProtoFunctionCodeDIBuilder.SetCodeSignature later writes the signature both into
            // this function's block and into the container block whose id equals BlockRef.
            DebugContext.AddElementWithDelayedLinkage(in functionSymbol, DIFunction);

            Collection<(DIVariable variable, IMC7PlusValue value)> localVariablesWithValue =
                new Collection<(DIVariable, IMC7PlusValue)>();
            foreach ((string name, IType type, DebugLocation location, IValue value, DIFlag flag) in LocalVariables)
            {
                // Locals get their ids only after the function's id exists, so Scope can refer to
                // it.
                IMC7PlusValue mc7plusValue = value.AsMC7plusValue();

                DIVariable localVarDi = new DIVariable
                {
                    Id = DebugContext.GetNextId(),
                    Scope = DIFunction.Id,
                    Name = name,
                    Type = mc7plusValue.Type.TypeDebugInfoRef.ToProto(),
                    Flag = flag
                };
                // Entries registered with DebugLocation.None, such as this, get no source location
                // field at all.
                if (location != DebugLocation.None)
                {
                    localVarDi.Location = DebugContext.CreateSourceLocation(location);
                }

                // Only direct and native addresses are recorded, because the indirect-constant
                // callback is null. Lifetimes built later by the code-body builder pass all three
                // callbacks.
                mc7plusValue.ToProto(a => { localVarDi.DirectAddress = a; }, a => { localVarDi.NativeAddress = a; }, null);
                DebugContext.Container.Variables.Add(localVarDi);
                // These pairs let the code-body builder map a value back to its variable name and
                // look up variables by name for TCS points.
                localVariablesWithValue.Add((localVarDi, mc7plusValue));
            }

            foreach (DIVariable staticVariable in StaticVariables)
            {
                // Static ids are assigned after all locals. For example, with two locals and one
                // static, the ids follow the function id in that order: both locals first, then
                // the static.
                staticVariable.Id = DebugContext.GetNextId();
                staticVariable.Scope = DIFunction.Id;
                DebugContext.Container.Variables.Add(staticVariable);
            }

            // When debuggable code is not requested, no code-body builder is attached, so no TCS
            // points, break locations or variable lifetimes are produced.
            if (GenerateDebuggableCode)
            {
                ProtoFunctionCodeDIBuilder codeDIBuilder = new ProtoFunctionCodeDIBuilder(
                    DebugContext,
                    DIFunction);
                codeDIBuilder.DeclareInterfaceVariables(localVariablesWithValue);

                // The code-body builder adds variable lifetimes in its own Build only if a control
                // flow graph was set on it.
                Function.CodeBodyDIBuilder = codeDIBuilder;
            }
        }
    }
}
