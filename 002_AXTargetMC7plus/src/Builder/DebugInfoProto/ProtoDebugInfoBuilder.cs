/*
 * Lazily creates the root debug scope for one module. The first GetRootScope call adds a module
 * record and a '$GLOBAL' namespace record to the shared debug context container. It wraps that
 * namespace in a ProtoDebugScope and registers debug info for a few predefined scalar types
 * through it. SetModule must be called first, or GetRootScope throws. Later calls return the
 * cached scope and add no further records.
 */
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;
using System;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    internal class ProtoDebugInfoBuilder : IDebugInfoBuilder {
        [CanBeNull]
        private IMC7plusModule Module { get; set; }

        [NotNull]
        private BuilderParams BuilderParams { get; }

        [CanBeNull]
        private IDebugScope RootScope { get; set; }

        [NotNull]
        private ProtoDebugContext DebugContext { get; }

        public ProtoDebugInfoBuilder(
            [NotNull] ProtoDebugContext debugContext,
            [NotNull] BuilderParams builderParams) {
            DebugContext = debugContext;
            BuilderParams = builderParams;
        }

        public IDebugScope GetRootScope() {
            if (Module == null) {
                throw new InvalidOperationException("Module hasn't been set yet.");
            }

            // Records are created only on the first call. After that the cached scope is returned,
            // even if SetModule is later called with another module.
            if (RootScope is null) {
                DIModule diModule = new DIModule {
                    Id = DebugContext.GetNextId(),
                    Name = Module.Name.ToString()
                };
                DebugContext.Container.Modules.Add(diModule);

                // The namespace's Scope field holds the module record's Id, which places the
                // global namespace under the module.
                DINamespace diNamespace = new DINamespace {
                    Id = DebugContext.GetNextId(),
                    Name = "$GLOBAL",
                    Scope = diModule.Id
                };
                DebugContext.Container.Namespaces.Add(diNamespace);

                RootScope = new ProtoDebugScope(Module, DebugContext, diNamespace, BuilderParams);
                // Predefined types are registered through the new scope, so their records get the
                // global namespace as their Scope.
                AddPredefinedTypeDebugInfos(RootScope);
            }

            return RootScope;
        }

        public void SetModule([NotNull] IMC7plusModule module)
            => Module = module;

        private void AddPredefinedTypeDebugInfos([NotNull] IDebugScope rootScope) {
            if (Module == null) {
                throw new InvalidOperationException("Module hasn't been set yet.");
            }


            // Needed for '$ASSERTSIM' variable
            rootScope.AddScalarDI(BBoolType.Instance, BBoolType.Instance.Name.LocalName);

            // Those types are not automatically caught by the debug information generator so we add them explicitly here
            IMC7plusTypeSystem mc7pTypeSystem = (IMC7plusTypeSystem)Module.TypeSystem;
            // These three types are registered under their full Name strings, while the bool type
            // above uses its local name.
            rootScope.AddScalarDI(mc7pTypeSystem.Byte8, mc7pTypeSystem.Byte8.Name.ToString());
            rootScope.AddScalarDI(mc7pTypeSystem.BytePtr, mc7pTypeSystem.BytePtr.Name.ToString());
            rootScope.AddScalarDI(mc7pTypeSystem.PersBytePtr, mc7pTypeSystem.PersBytePtr.Name.ToString());
        }
    }
}
