using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange.CFG;
using AX.Target.MC7plus.Memory;
using Google.Protobuf;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Scope = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    [SuppressMessage("ReSharper", "DoNotCallOverridableMethodsInConstructor")]
    internal class ProtoFunctionCodeDIBuilder : ICodeBodyDIBuilder
    {
        [NotNull]
        private ProtoDebugContext DebugContext { get; }

        [NotNull]
        private DIFunction Function { get; }

        /// <summary>
        /// Gets control flow graph when <see cref="ICodeBodyDIBuilder.SetControlFlowGraph" />
        /// was called.
        /// </summary>
        /// <remarks>
        /// Cannot be serialized and therefore taken with special care.
        /// </remarks>
        [CanBeNull]
        private ControlFlowGraph ControlFlowGraph { get; set; }

        /// <summary>
        /// Gets the last <see cref="DebugLocation"/> given to this debug information provider.
        /// </summary>
        [NotNull]
        private DebugLocation CurrentDebugLocation { get; set; }

        /// <summary>
        /// Gets UID of the last TCS, which is assumed to be a possibly continued
        /// source line in the current source file.
        /// </summary>
        public int CurrentSequenceUid { get; private set; }

        /// <summary>
        /// Gets all debuggable variables including their corresponding debug location.
        /// </summary>
        [NotNull]
        private ICollection<(DIVariable, IMC7PlusValue)> DebuggableVariables { get; } =
            new List<(DIVariable, IMC7PlusValue)>();

        /// <summary>
        /// Gets the TCS points by their UID.
        /// </summary>
        [NotNull]
        private IDictionary<int, TCSPoint> UidToTcsPoints { get; } = new Dictionary<int, TCSPoint>();

        /// <summary>
        /// Gets TCS points which wait for their control word to be emitted beforetheir data address is 
        /// added to the debug container.
        /// </summary>
        /// <remarks>
        /// In contrast to C#, native SCL49 compilation emits data access <b>after</b> the controlword.
        /// To enable the code generator to emit data addresses beforehand, we defer the actual emission
        /// of that debug information until our code generator (ProtoBuilderDebugInfoWriter) has emitted the 
        /// control word.
        /// </remarks>
        [NotNull]
        private List<(string name, IMC7PlusValue value)> QueuedTcsWrites { get; } = new List<(string, IMC7PlusValue)>();

        /// <summary>
        /// Gets all break statements with a given UID that do not have debug locations.
        /// </summary>
        [NotNull]
        private Dictionary<int, DebugLocation> UnresolvedBreakStatements { get; } =
            new Dictionary<int, DebugLocation>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtoFunctionCodeDIBuilder" />.
        /// </summary>
        public ProtoFunctionCodeDIBuilder(
            [NotNull] ProtoDebugContext debugContext,
            [NotNull] DIFunction function)
        {
            DebugContext = debugContext;
            Function = function;
            CurrentDebugLocation = DebugLocation.None;
        }

        /// <summary>
        /// This function informs the debug builder that a new source sequence is being emitted,
        /// which has a location of <paramref name="location"/>.
        /// </summary>
        public void BeginNewSequence(DebugLocation location)
        {
            // Every new sequence takes a fresh UID, so TCS points and break statements registered
            // afterwards are keyed by this sequence rather than by the previous one.
            ++CurrentSequenceUid;
            CurrentDebugLocation = location;
        }

        /// <summary>
        /// Adds an interface variable whose data address is resolved later by the UID of its TCS.
        /// </summary>
        /// <param name="name">Name of the named value to map to the TCS</param>
        /// <param name="type">Type of the value resolved by this TCS</param>
        public void AddVariableWithUnresolvedDataAddress(string name, IMC7plusType type)
        {
            // The UID is advanced before use, so each interface variable TCS gets its own key even
            // when several are added within one source sequence; a repeated UID would make the
            // dictionary Add throw.
            ++CurrentSequenceUid;
            int currentUid = CurrentSequenceUid;
            // FirstOrDefault on a tuple list yields a default tuple when nothing matches, so Item1
            // is null rather than an exception being thrown.
            DIVariable interfaceVariable = DebuggableVariables.FirstOrDefault(v => v.Item1.Name == name).Item1;

            if (interfaceVariable == null)
            {
                throw new BuilderException(
                    $"Named value '{name}' is no interface variable in function '{Function.Name}'.");
            }

            // The TCS point stores the current debug location now; its data and code addresses
            // stay unset until one of the ResolveDataAddress overloads is called with this UID.
            UidToTcsPoints.Add(currentUid, new TCSPoint(currentUid, name, type, interfaceVariable.Id, CurrentDebugLocation));
        }

        public void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Area area, uint offset)
        {
            TCSPoint tcsPoint = GetTcsPoint(uidOfTcs);
            tcsPoint.DataAddress = new DirectArea(area, offset, tcsPoint.Type);
            // The unsigned SAC is cast to int; values above int.MaxValue would wrap to negative
            // code addresses.
            tcsPoint.CodeAddress = (int)sacOfTcs;
        }

        public void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Scope scope, Location location, uint nr)
        {
            // Virtual slots have no native location, so a TCS must never be resolved to one.
            if (scope == Scope.Vss)
            {
                throw new BuilderException("Resolving to a virtual slot.");
            }

            TCSPoint tcsPoint = GetTcsPoint(uidOfTcs);
            tcsPoint.DataAddress = new NativeSlot(scope, location, nr);
            tcsPoint.CodeAddress = (int)sacOfTcs;
        }

        public void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, ulong value)
        {
            TCSPoint tcsPoint = GetTcsPoint(uidOfTcs);
            // Immediates carry no storage location; their lifetimes are later skipped in
            // BuildVariableLifeTimes.
            tcsPoint.DataAddress = Immediate.Create(tcsPoint.Type.PlusType, value);
            tcsPoint.CodeAddress = (int)sacOfTcs;
        }

        public void ResolveDataAddress(int uidOfTcs, uint sacOfTcs, Scope ptrScope, uint ptrNr, uint offset)
        {
            if (ptrScope == Scope.Vss)
            {
                throw new BuilderException("Resolving to a virtual slot.");
            }

            TCSPoint tcsPoint = GetTcsPoint(uidOfTcs);
            // The pointer lives in a register slot, and the variable sits at a constant offset
            // from the address it holds.
            tcsPoint.DataAddress = new IndirectConst(new NativeSlot(ptrScope, Location.Register, ptrNr), offset, tcsPoint.Type);
            tcsPoint.CodeAddress = (int)sacOfTcs;
        }

        public void ResolveCodeAddress(int uid, uint sac)
        {
            // The indexer throws KeyNotFoundException if AddUnresolvedCodeLocation was never
            // called for this UID.
            DebugLocation breakLocation = UnresolvedBreakStatements[uid];
            DICodeLocation currentLocation = new DICodeLocation
            {
                Id = DebugContext.GetNextId(),
                Location = DebugContext.CreateSourceLocation(breakLocation),
                Scope = Function.Id,
                Sac = sac
            };
            DebugContext.Container.CodeLocations.Add(currentLocation);
        }

        /// <summary>
        /// Add a break statement without known code location.
        /// </summary>
        public void AddUnresolvedCodeLocation()
        {
            // Keyed by the current sequence UID, so a second break in the same sequence makes Add
            // throw on the duplicate key.
            UnresolvedBreakStatements.Add(CurrentSequenceUid, CurrentDebugLocation);
        }

        /// <summary>
        /// Retrieve <see cref="TCSPoint" /> to <paramref name="uidOfTcs" />.
        /// </summary>
        /// <exception cref="BuilderException">If no TCS point can be found for <paramref name="uidOfTcs" />.</exception>
        [NotNull]
        private TCSPoint GetTcsPoint(int uidOfTcs)
        {
            if (!UidToTcsPoints.TryGetValue(uidOfTcs, out TCSPoint tcsPoint))
            {
                throw new BuilderException(
                    $"Cannot generate debug information for unknown UID {uidOfTcs}.");
            }

            return tcsPoint;
        }

        public void DeclareInterfaceVariables(ICollection<(DIVariable, IMC7PlusValue)> interfaceVariables)
        {
            foreach ((DIVariable diVariable, IMC7PlusValue value) in interfaceVariables)
            {
                DebuggableVariables.Add((diVariable, value));
            }
        }

        public void SetControlFlowGraph(ControlFlowGraph controlFlowGraph)
        {
            ControlFlowGraph = controlFlowGraph;
        }

        public IEnumerable<(string Name, IMC7PlusValue Value)> GetPendingTcsWrites()
        {
            return QueuedTcsWrites;
        }

        public void EnqueueTcsWrite((string, IMC7PlusValue) variableAccess)
        {
            QueuedTcsWrites.Add(variableAccess);
        }

        public void ClearTcsWrites()
        {
            QueuedTcsWrites.Clear();
        }

        public bool TryGetInterfaceVariableName(IMC7PlusValue value, out string name)
        {
            bool IsIndirectAccess(IMC7PlusValue valueToCheck)
            {
                switch (valueToCheck)
                {
                    case DirectArea _:
                        return false;
                    case IndirectConst _:
                        return true;
                    case NativeSlot nativeSlot:
                        return nativeSlot.RelativeOffset != 0;
                    case Immediate _:
                        return false;
                    case Pointer _:
                        return false;
                    default:
                        throw new BuilderException($"Unexpected value '{valueToCheck}");
                }
            }

            if (IsIndirectAccess(value))
            {
                name = null;
                return false;
            }

            // Matching relies on value equality of the MC7plus value, and the first declared
            // variable with an equal value wins.
            DIVariable diVariable = DebuggableVariables.FirstOrDefault((v) => v.Item2.Equals(value)).Item1;
            name = diVariable?.Name;
            return name != null;
        }

        public bool TryGetTcsPoint(int uid, out TCSPoint tcsPoint)
        {
            return UidToTcsPoints.TryGetValue(uid, out tcsPoint);
        }

        public void Build()
        {
            // Without a control flow graph no lifetimes can be computed, and the variables keep
            // only their static addresses.
            if (ControlFlowGraph != null)
            {
                BuildVariableLifeTimes();
            }
        }

        private void BuildVariableLifeTimes()
        {
            bool IsVariableWithoutReliableSac(IMC7PlusValue dataAddress)
            {
                return dataAddress is Immediate;
            }

            TCSReachingDefinitions reachingDefinitions =
                new TCSReachingDefinitions(ControlFlowGraph, this);
            IDictionary<int, BasicBlockSolution> basicBlockSolutions = reachingDefinitions.Analyze();
            foreach (KeyValuePair<string, VariableLifetimesBuilder> lifetime in
                ComputeLocalVariableLifetimes(basicBlockSolutions.Values))
            {
                // Single throws if two debuggable variables share a name; names are the keys of
                // the lifetime dictionary.
                DIVariable diVariable =
                    DebuggableVariables.Single(v => v.Item1.Name == lifetime.Key).Item1;
                foreach ((int start, int end, IMC7PlusValue value) in lifetime.Value.BuildLifetimes())
                {
                    // Immediates are left out because their data address gives no reliable range
                    // of code addresses.
                    if (!IsVariableWithoutReliableSac(value))
                    {
                        DIVariableLifetime diLifetime = new DIVariableLifetime
                        {
                            StartSac = (uint)start,
                            EndSac = (uint)end
                        };
                        value.ToProto(
                            a => { diLifetime.DirectAddress = a; },
                            a => { diLifetime.NativeAddress = a; },
                            a => { diLifetime.IndirectConst = a; });
                        diVariable.Lifetimes.Add(diLifetime);
                    }
                }
            }
        }

        /// <summary>
        /// Determine the lifetimes of the debuggable variables from <paramref name="basicBlocks" />.
        /// </summary>
        [NotNull]
        private Dictionary<string, VariableLifetimesBuilder> ComputeLocalVariableLifetimes(
            [NotNull] [ItemNotNull] IEnumerable<BasicBlockSolution> basicBlocks)
        {
            var variableLifetimes = new Dictionary<string, VariableLifetimesBuilder>();
            foreach ((DIVariable diVariable, _) in DebuggableVariables)
            {
                variableLifetimes[diVariable.Name] = new VariableLifetimesBuilder();
            }

            foreach (BasicBlockSolution basicBlock in basicBlocks)
            {
                // Entry and exit blocks carry no statements of their own, so they are skipped.
                if (!basicBlock.BasicBlock.IsEntryBlock && !basicBlock.BasicBlock.IsExitBlock)
                {
                    ComputeLifetimesForBlock(basicBlock, variableLifetimes);
                }
            }

            return variableLifetimes;
        }

        private static void ComputeLifetimesForBlock(
            [NotNull] BasicBlockSolution solution,
            [NotNull] IReadOnlyDictionary<string, VariableLifetimesBuilder> variableLifetimes)
                
        {
            // Definitions reaching the block are grouped per variable: several reaching
            // definitions give a phi lifetime that starts at the block's first SAC.
            foreach (IGrouping<string, DataAddressDefinition> dataDescription in (
                solution.In ?? Enumerable.Empty<DataAddressDefinition>()).GroupBy(d => d.TcsPoint.ValueName))
            {
                string name = dataDescription.Key;
                IEnumerable<IMC7PlusValue> values =
                    dataDescription.Select(g => g.DataAddress).ToArray();
                int blockStartSac =
                    solution.BasicBlock.StartSac;

                if (values.Count() > 1)
                {
                    variableLifetimes[name].StartPhiLifetime(blockStartSac, values);
                }
                else
                {
                    variableLifetimes[name].StartLifetime(blockStartSac, values.Single());
                }
            }

            foreach (StatementSolution statement in solution.StatementSolutions ??
                                                    Enumerable.Empty<StatementSolution>())
            {
                TCSPoint tcsPoint = statement.Gen.TcsPoint;
                // Killed definitions end at the SAC of the defining statement, just before the new
                // definition starts there.
                foreach (DataAddressDefinition kill in statement.Kill)
                {
                    variableLifetimes[kill.TcsPoint.ValueName].EndLifetime(tcsPoint.CodeAddress, null);
                }

                variableLifetimes[tcsPoint.ValueName].StartLifetime(tcsPoint.CodeAddress, tcsPoint.DataAddress);
            }

            foreach (DataAddressDefinition outDefinition in solution.Out)
            {
                // With exactly one successor, the lifetime may end at that successor's start SAC
                // instead of one past this block's end, covering code placed between the blocks.
                int? overrideEnd = solution.BasicBlock.Successors.Count == 1
                    ? solution.BasicBlock.Successors.First().StartSac
                    : (int?)null;
                variableLifetimes[outDefinition.TcsPoint.ValueName].EndLifetime(
                    solution.BasicBlock.EndSac + 1,
                    overrideEnd);
            }
        }

        #region ICodeBodyDIBuilder Members

        /// <inheritdoc />
        public void SetCodeSignature(byte[] signature)
        {
            // The signature is written both to the block embedded in the function and to the
            // matching block in the container, because the two are separate objects; Single throws
            // unless exactly one block matches.
            Function.Block.CodeSignature = ByteString.CopyFrom(signature);
            DebugContext.Container.Blocks
                .Single(b => b.Id.Id == Function.BlockRef.Id).CodeSignature =
                ByteString.CopyFrom(signature);
        }

        #endregion
    }
}
