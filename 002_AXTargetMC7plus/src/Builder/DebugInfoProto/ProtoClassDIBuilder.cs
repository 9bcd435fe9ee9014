/*
 * Builds the debug-info record for a class on top of the struct record from the base builder. Each
 * method added through AddMethodDI gets a method builder that is kept in a list. When the class
 * has a class descriptor, Build first puts its "$"-prefixed hidden members at the front of the
 * member list. After the base build has run, Build stamps the resulting struct id into every kept
 * method builder.
 */
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using System;
using System.Linq;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    internal class ProtoClassDIBuilder : ProtoStructTypeDIBuilder, IClassDIBuilder {
        [NotNull, ItemNotNull]
        private List<ProtoMethodDIBuilder> MethodDIBuilders { get; } = new List<ProtoMethodDIBuilder>();

        [NotNull]
        private IMC7plusModule Module { get; }

        [NotNull]
        private BuilderParams BuilderParams { get; }

        public ProtoClassDIBuilder([NotNull] ProtoDebugContext debugContext, [NotNull] DINamespace scope, [NotNull] IMC7plusStruct @struct, [NotNull] DebugLocation debugLocation, [NotNull] IMC7plusModule module, [NotNull] BuilderParams builderParams) : base(debugContext, scope, @struct, debugLocation) {
            this.Module = module;
            this.BuilderParams = builderParams;
        }

        /// <summary>
        /// Casts the function to IMC7plusFunction, so any other IFunction implementation throws
        /// InvalidCastException. The builder is returned to the caller and also kept, so Build can
        /// patch its class type id later.
        /// </summary>
        public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location) {
            if (method == null) {
                throw new ArgumentNullException(nameof(method));
            }

            if (location == null) {
                throw new ArgumentNullException(nameof(location));
            }

            var methodDIBuilder = new ProtoMethodDIBuilder(DebugContext, (IMC7plusFunction)method, Module, location, BuilderParams.GenerateDebuggableCode);

            MethodDIBuilders.Add(methodDIBuilder);
            return methodDIBuilder;
        }

        public override void Build()
        {
            // Only runs for types with a class descriptor; PredeclaredStruct-based types return
            // null here and skip it.
            if (Struct.ClassDescriptor != null)
            {
                // Sorted by descending offset and then each inserted at index 0, so the hidden
                // members end up at the front in ascending offset order. For two "$" members at
                // offsets 0 and 32, the one at 32 is inserted first and the one at 0 is then
                // placed before it.
                var ordered = Struct.Members.Where(m => m.Name.StartsWith("$")).OrderByDescending(m => m.RelativeBitOffset);
                foreach (var item in ordered)
                {
                    if (item.Name.Equals(@"$base"))
                    {
                        Members.Insert(0, (item.Name, DebugLocation.None));
                    }
                    else
                    {
                        // Every hidden member except $base has its type's debug reference
                        // redirected to the byte-pointer type from the module's type system.
                        item.Type.TypeDebugInfoRef = ((IMC7plusTypeSystem)Module.TypeSystem).BytePtr.TypeDebugInfoRef;
                        Members.Insert(0, (item.Name, DebugLocation.None));
                    }
                }
            }
            base.Build();
            // Runs after base.Build, because StructDI.Id is read only then and passed into each
            // method builder.
            foreach (var methodDeclDIBuilder in MethodDIBuilders) {
                methodDeclDIBuilder.PatchClassTypeId(StructDI.Id);
            }
        }
    }
}
