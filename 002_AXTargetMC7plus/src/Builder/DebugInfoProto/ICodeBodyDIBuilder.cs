using System.Collections.Generic;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Exchange.CFG;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    /// <summary>
    /// Collects debug information for one code body: sequences, variables and pending writes are
    /// recorded first, and addresses are resolved later.
    /// </summary>
    internal interface ICodeBodyDIBuilder {
        /// <summary>
        /// Can be used in order to check the sequence number, or to get an UID to be set in the control flow graph, etc.
        /// </summary>
        int CurrentSequenceUid { get; }

        /// <summary>
        /// Begin a new TCS sequence, beginning at the given location, ending at the next, not-yet defined location.
        /// 
        /// Multiple sequence can not nest. Sequences can not overlap.
        /// </summary>
        void BeginNewSequence([NotNull] DebugLocation location);

        /// <summary>
        /// Adds a variable with name <paramref name="name"/> and type <paramref name="type"/> as assigned in the last TCS sequence.
        /// 
        /// The variable will be addressed via PTR 4.
        /// </summary>
        void AddVariableWithUnresolvedDataAddress([NotNull] string name, IMC7plusType type);

        /// <summary>
        /// Each interface variable is paired with the value it maps to, so that
        /// TryGetInterfaceVariableName can later find its name.
        /// </summary>
        void DeclareInterfaceVariables([NotNull] ICollection<(DIVariable Variable, IMC7PlusValue MC7PlusValue)> interfaceVariables);

        /// <summary>
        /// Writes queued here stay pending until ClearTcsWrites is called.
        /// </summary>
        void EnqueueTcsWrite((string Name, IMC7PlusValue Value) variableAccess);

        bool TryGetInterfaceVariableName([NotNull] IMC7PlusValue value, out string name);

        bool TryGetTcsPoint(int uid, out TCSPoint tcsPoint);

        [NotNull]
        IEnumerable<(string Name, IMC7PlusValue Value)> GetPendingTcsWrites();

        /// <summary>
        /// Call this after reading GetPendingTcsWrites, or the same writes will be reported again.
        /// </summary>
        void ClearTcsWrites();

        void SetControlFlowGraph([NotNull] ControlFlowGraph controlFlowGraph);

        void Build();

        /// <summary>
        /// These overloads fill in a data address for a variable added without one, keyed by the
        /// sequence uid and its sac value.
        /// </summary>
        void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Area area, uint offset);

        void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Scope scope, Location location, uint nr);

        void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, ulong value);

        void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Scope ptrScope, uint ptrNr, uint offset);

        /// <summary>
        /// Fills in the code address for the sequence with the given uid.
        /// </summary>
        void ResolveCodeAddress(int uid, uint codeAddress);

        void AddUnresolvedCodeLocation();

        void SetCodeSignature(byte[] signature);
    }
}
