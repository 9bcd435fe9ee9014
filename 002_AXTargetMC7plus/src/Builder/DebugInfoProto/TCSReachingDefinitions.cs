/*
 * Computes which TCS point definitions reach the start and end of every basic block in a
 * control-flow graph. Analyze keeps sweeping all blocks until one full pass leaves every Out set
 * unchanged. A block's In is the union of its predecessors' Out sets. Its Out is that In with the
 * block's TCS points applied in order, each one killing earlier definitions that share its data
 * address or value name and then adding itself. The list of TCS points per block is built once and
 * cached. A TCS point that is not integrated, or that has no resolved data address, stops the
 * analysis with a BuilderException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Exchange.CFG;
using JetBrains.Annotations;
using Debug = System.Diagnostics.Debug;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    /// <summary>
    /// Algorithm based on the dragon book and the Stanford Compilers lecture https://youtu.be/FdhqNLZUm_c?t=2151
    /// </summary>
    /// <remarks>Not the best complexity, because the control flow graph sometimes contains large chains without alternatives (not like in straight text),
    ///          that requires many iterations.</remarks>
    internal class TCSReachingDefinitions
    {
        [NotNull] private ControlFlowGraph ControlFlowGraph { get; }
        [NotNull] private ICodeBodyDIBuilder CodeDiBuilder { get; }
        /// <summary>
        /// Holds one solution per block, keyed by block Id. It is used both to iterate in Analyze
        /// and to look up predecessors' Out sets.
        /// </summary>
        [NotNull] private IDictionary<int, BasicBlockSolution> BasicBlockSolutions { get; }

        public TCSReachingDefinitions([NotNull] ControlFlowGraph controlFlowGraph, [NotNull] ICodeBodyDIBuilder codeDiBuilder)
        {
            ControlFlowGraph = controlFlowGraph;
            CodeDiBuilder = codeDiBuilder;
            // ToDictionary throws if two blocks share an Id.
            BasicBlockSolutions = ControlFlowGraph.Blocks.ToDictionary(k => k.Id, v => new BasicBlockSolution(v));
        }

        [NotNull]
        public IDictionary<int, BasicBlockSolution> Analyze()
        {
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var solution in BasicBlockSolutions.Values)
                {
                    // The non-short-circuit |= solves every block in the pass even after a change
                    // has already been seen.
                    changed |= SolveDataflowEquation(solution);
                }
            }
            return BasicBlockSolutions;
        }

        private bool SolveDataflowEquation([NotNull] BasicBlockSolution solutionToSolve)
        {
            // The entry block is never solved, so its Out stays the initial empty set and its In
            // stays null.
            if (solutionToSolve.BasicBlock.IsEntryBlock)
            {
                return false;
            }
            // Both branches below assign a newly built set to Out instead of changing the old one,
            // so this reference still holds the previous pass's result for the comparison.
            var oldOut = solutionToSolve.Out;
            
            CalculateInByPredecessorsOuts(solutionToSolve);
            
            if (solutionToSolve.BasicBlock.IsExitBlock)
            {
                // do not kill tcs points in the exit block
                solutionToSolve.Out = solutionToSolve.In;
            }
            else
            {
                solutionToSolve.Out = CalculateStatementSolutions(solutionToSolve);
            }
            // Reports a change only when the content differs, not when only the set object is new.
            return !solutionToSolve.Out.SetEquals(oldOut);
        }

        private void CalculateInByPredecessorsOuts([NotNull] BasicBlockSolution solutionOfCurrentBlock)
        {
            using (var predecessors = solutionOfCurrentBlock.BasicBlock.Predecessors.GetEnumerator())
            {
                // A block without predecessors starts from an empty In: no definition reaches it.
                // solve Reaching Definitions first
                solutionOfCurrentBlock.In = new HashSet<DataAddressDefinition>();
                if (predecessors.MoveNext())
                {
                    do
                    {
                        // A predecessor missing from the dictionary makes this lookup throw. For
                        // predecessors with Out sets {a} and {a, b}, In becomes {a, b}.
                        var predecessorSolution = BasicBlockSolutions[predecessors.Current.Id];
                        solutionOfCurrentBlock.In.UnionWith(predecessorSolution.Out);
                    } while (predecessors.MoveNext());
                }
            }
        }

        [NotNull]
        private HashSet<DataAddressDefinition> CalculateStatementSolutions([NotNull] BasicBlockSolution solutionOfCurrentBlock)
        {
            var currentBlock = solutionOfCurrentBlock.BasicBlock;
            // The statement list is built on the first visit only, because which statements are
            // TCS points does not change between passes.
            if (solutionOfCurrentBlock.StatementSolutions == null)
            {
                // Solve Gen sets first (note, that we only consider '.TcsPoint' calls)
                solutionOfCurrentBlock.StatementSolutions = new List<StatementSolution>();
                // Distinct makes a statement UId that appears several times in the block produce a
                // single definition.
                foreach (var statementUId in currentBlock.StatementUIds.Distinct())
                {
                    if (CodeDiBuilder.TryGetTcsPoint(statementUId, out var tcsPoint))
                    {
                        // TCS points from optimizer..... they must be integrated (meaning, they are definitions of a variable reference)
                        if (!tcsPoint.IsIntegrated)
                        {
                            throw new BuilderException($"TCS point for {tcsPoint.ValueName} not integrated at SAC {tcsPoint.CodeAddress}.");
                        }
                        solutionOfCurrentBlock.StatementSolutions.Add(new StatementSolution((uint)statementUId, new DataAddressDefinition(tcsPoint)));
                    }
                }
            }

            // Without TCS points the block's Out is the very same set object as its In.
            if (solutionOfCurrentBlock.StatementSolutions.Count == 0)
            {
                return solutionOfCurrentBlock.In;
            }

            // Working on a copy keeps In unchanged for the comparison in the next pass.
            var accumulator = new HashSet<DataAddressDefinition>(solutionOfCurrentBlock.In);
            foreach (var statementSolution in solutionOfCurrentBlock.StatementSolutions)
            {
                var definition = statementSolution.Gen;
                // Example: with the accumulator holding [x: A1] and [y: A2], a new definition [x:
                // A3] kills [x: A1] by name. A new definition [z: A2] would instead kill [y: A2]
                // by address.
                foreach (var reachingDefinition in accumulator)
                {
                    if (Equals(reachingDefinition.DataAddress, definition.DataAddress) ||
                        Equals(reachingDefinition.TcsPoint.ValueName, definition.TcsPoint.ValueName))
                    {
                        // If ValueNames correspond we could assume that the variable in question was optimized away;
                        //  if the DataAddresses correspond, we could argue, that the (possibly anonymous) TCS point was optimized away
                        statementSolution.Kill.Add(reachingDefinition);
                    }
                }
                // Removal happens after the scan because changing a HashSet while enumerating it
                // throws.
                accumulator.ExceptWith(statementSolution.Kill);
                // The new definition is added after the kills, so it survives even when it equals
                // one it removed.
                accumulator.Add(definition);
            }
            return accumulator;
        }
    }

    // See: https://en.wikipedia.org/wiki/Reaching_definition
    internal class BasicBlockSolution
    {
        // Out sets will be constructed later, because the In sets are not calculated, yet
        [NotNull] public HashSet<DataAddressDefinition> Out { get; set; } = new HashSet<DataAddressDefinition>();
        /// <summary>
        /// The block whose In and Out sets this solution holds.
        /// </summary>
        [NotNull] public MC7plusBasicBlock BasicBlock { get; }
        /// <remarks>
        /// Null => Not solved, yet
        /// </remarks>
        public HashSet<DataAddressDefinition> In { get; set; }
        /// <remarks>
        /// Null => Not solved, yet
        /// </remarks>
        public IList<StatementSolution> StatementSolutions { get; set; }

        public BasicBlockSolution([NotNull] MC7plusBasicBlock basicBlock)
        {
            BasicBlock = basicBlock;
        }

        public override string ToString() 
            => $"Block: {BasicBlock.Id}, IN: [{string.Join(",", In)}], OUT: [{string.Join(",", Out)}]";
    }

    internal sealed class StatementSolution
    {
        // Out(Block) = Gen(Block) ∪ (In(Block)\Kill(Block))
        public uint UId { get; }
        public DataAddressDefinition Gen { get; }
        /// <summary>
        /// Kill only ever grows across passes, and entries added in an earlier pass are removed
        /// again on later passes too.
        /// </summary>
        [NotNull] public HashSet<DataAddressDefinition> Kill { get; } = new HashSet<DataAddressDefinition>();

        public StatementSolution(uint uId, DataAddressDefinition gen)
        {
            UId = uId;
            Gen = gen;
        }

        public override string ToString() => $"Gen: '{Gen}', Kill: '{string.Join(", ", Kill)}'";
    }

    /// <summary>
    /// Pairs a TCS point with its data address as one reaching definition. Equality needs both the
    /// data address and the value name to match, unlike the kill test, which needs only one.
    /// Reading DataAddress throws when the point's address is unresolved, so Equals and GetHashCode
    /// throw for such points as well.
    /// </summary>
    internal readonly struct DataAddressDefinition: IEquatable<DataAddressDefinition>
    {
        [NotNull] public TCSPoint TcsPoint { get; }
        [NotNull]
        public IMC7PlusValue DataAddress => TcsPoint.DataAddress ?? throw new BuilderException($"DataAddress of the TcsPoint '{TcsPoint.UId}' is not resolved!");

        public DataAddressDefinition([NotNull] TCSPoint tcsPoint)
        {
            TcsPoint = tcsPoint;
        }

        public bool Equals(DataAddressDefinition other) => Equals(DataAddress, other.DataAddress) && Equals(TcsPoint.ValueName, other.TcsPoint.ValueName);

        public override bool Equals(object obj) => obj is DataAddressDefinition other && Equals(other);

        /// <summary>
        /// Combines the same two fields that Equals compares, so equal definitions always produce
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => (TcsPoint.ValueName.GetHashCode() * 397) ^ DataAddress.GetHashCode();
        
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString() => $"[{TcsPoint.ValueName}: {DataAddress}]";
    }

    internal sealed class TCSPoint
    {
        public int UId { get; }

        [NotNull]
        public string ValueName { get; }

        [NotNull]
        public IMC7plusType Type { get; }

        [NotNull]
        public DebugLocation Location { get; }
        public int CodeAddress { get; set; }
        [CanBeNull]
        public IMC7PlusValue DataAddress { get; set; }
        public AX.Simatic.DebugInfo.Format.Ref DIVariableRef { get; }
        public TCSPoint(int uId, [NotNull] string valueName, [NotNull] IMC7plusType type, AX.Simatic.DebugInfo.Format.Ref diVariableRef, [NotNull] DebugLocation location)
        {
            UId = uId;
            ValueName = valueName;
            Type = type;
            DIVariableRef = diVariableRef;
            Location = location;
            DataAddress = null;
            CodeAddress = -1;
        }

        /// <summary>
        /// The constructor starts with CodeAddress -1 and a null DataAddress, so a point counts as
        /// integrated only once both have been assigned.
        /// </summary>
        public bool IsIntegrated => CodeAddress > -1 && DataAddress != null;

        public override string ToString() => $"{ValueName} @{Location.SourceName}:{Location.StartLine},{Location.StartColumn} => #{CodeAddress} @{DataAddress}";
    }
}
