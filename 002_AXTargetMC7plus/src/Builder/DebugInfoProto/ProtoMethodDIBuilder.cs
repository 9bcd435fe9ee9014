using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using System;
using System.Linq;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    internal class ProtoMethodDIBuilder : ProtoFunctionDIBuilder
    {
        /// <summary>
        /// Gets the variable name representing the THIS variable of this function.
        /// </summary>
        private string ThisVariableName { get; set; }

        public ProtoMethodDIBuilder(
            [NotNull] ProtoDebugContext debugContext,
            [NotNull] IMC7plusFunction function,
            [NotNull] IMC7plusModule module,
            [NotNull] DebugLocation debugLocation,
            bool generateDebuggableCode)
        : base(debugContext, null, function, module, debugLocation, generateDebuggableCode)
        {
        }

        public override void AddThisDI(string name, IType type)
        {
            // The name is remembered so that PatchClassTypeId can find this variable again once
            // the class ID is known.
            ThisVariableName = name;
            AddParameter(name, type, DebugLocation.None, DIFlag.Optimized);
        }

        /// <summary>
        /// When adding this parameter as the last step of method DI emission, this method will have
        /// the ID of the class the method belongs to.
        /// </summary>
        /// <param name="classDiId">The class DI ID referencing the type of this</param>
        public void PatchClassTypeId(Ref classDiId)
        {
            // Single throws unless Build has already added exactly one variable with this name in
            // this function's scope.
            DIVariable thisVariable = DebugContext.Container.Variables.Single(
                v => v.Name.Equals(ThisVariableName) && v.Scope.Equals(DIFunction.Id));

            // The method is moved under its class, and THIS takes the class type in place of the
            // type it was given earlier.
            DIFunction.Scope = classDiId;
            thisVariable.Type = classDiId;
        }
    }
}
