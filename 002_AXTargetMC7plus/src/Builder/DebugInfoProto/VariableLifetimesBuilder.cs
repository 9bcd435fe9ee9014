/*
 * Records the lifetimes of a value as SAC intervals, each tied to a data address, and merges the
 * intervals that connect. Callers alternate StartLifetime or StartPhiLifetime with EndLifetime;
 * starting again before ending throws. EndLifetime records only non-phi intervals whose end lies
 * after their start. Phi intervals are never recorded. BuildLifetimes sorts the intervals by
 * start, groups them by data address and merges each group's chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Exchange.CFG;
using JetBrains.Annotations;
using Debug = System.Diagnostics.Debug;
using Function = AX.Target.MC7plus.Builder.Function;

namespace AX.Target.MC7plus.Builder.DebugInfoProto
{
    internal sealed class VariableLifetimesBuilder
    {
        private int FromSac { get; set; }
        
        [CanBeNull]
        private IEnumerable<IMC7PlusValue> DataAddress { get; set; }
        private bool IsPhi { get; set; }
        
        [NotNull]
        private List<(int StartSac, int EndSac, int? SuccessorSac, IMC7PlusValue DataAddress)> Lifetimes { get; } = new List<(int StartSac, int EndSac, int? SuccessorSac, IMC7PlusValue DataAddress)>();
        /// <summary>
        /// At first FromSac is 0 but DataAddress is null, so nothing counts as being under
        /// construction.
        /// </summary>
        private bool InConstruction => FromSac > -1 && DataAddress != null;

        public void StartLifetime(int fromSac, IMC7PlusValue dataAddress)
        {
            if (InConstruction)
            {
                throw new BuilderException("Current lifetime not finished.");
            }

            if (fromSac < 0)
            {
                throw new BuilderException($"Invalid start SAC {fromSac}");
            }

            FromSac = fromSac;
            // The single address is wrapped in a sequence so phi and non-phi lifetimes share one
            // field, and EndLifetime unwraps it with Single().
            DataAddress = Enumerable.Repeat(dataAddress,1);
            IsPhi = false;
        }

        public void StartPhiLifetime(int fromSac, [NotNull] IEnumerable<IMC7PlusValue> dataAddresses)
        {
            if (InConstruction)
            {
                throw new BuilderException("Current lifetime not finished.");
            }

            if (fromSac < 0)
            {
                throw new BuilderException($"Invalid start SAC {fromSac}");
            }

            FromSac = fromSac;
            DataAddress = dataAddresses;
            IsPhi = true;
        }
        public void EndLifetime(int toSac, int? successorSac)
        {
            // After a phi start, ending skips every check and records nothing; it only resets the
            // state.
            if (!IsPhi)
            {
                if (!InConstruction)
                {
                    throw new BuilderException("No lifetime in construction.");
                }

                if (toSac < 0)
                {
                    throw new BuilderException($"Invalid end SAC {toSac}");
                }

                // Empty or reversed intervals are dropped. For example, a start at 10 and an end
                // at 10 adds nothing.
                if (toSac > FromSac)
                {
                    Lifetimes.Add((FromSac, toSac, successorSac, DataAddress.Single()));
                }
            }
            // Resetting both fields ends the construction, so the next Start call is allowed.
            FromSac = -1;
            DataAddress = null;
        }

        [NotNull] public IEnumerable<(int StartSac, int EndSac, IMC7PlusValue DataAddress)> BuildLifetimes()
        {
            // GroupBy keeps the source order inside each group, so every address's intervals stay
            // sorted by start.
            var lifeTimesPerDataAddress = Lifetimes
                .OrderBy(l => l.StartSac)
                .GroupBy(l => l.DataAddress);
            foreach (var lifetimes in lifeTimesPerDataAddress)
            {
                if (!lifetimes.Any())
                {
                    break;
                }

                using (var lifeTimesForADataAddress = lifetimes.GetEnumerator())
                {
                    // A start of -1 marks that no interval is pending yet. The first element of a
                    // group simply becomes the pending one.
                    var last = (StartSac: -1, EndSac: -1, SuccessorSac: (int?) default, DataAddress: (IMC7PlusValue) null);
                    while (lifeTimesForADataAddress.MoveNext())
                    {
                        var current = lifeTimesForADataAddress.Current;
                        
                        if (last.StartSac < 0)
                        {
                            last = current;
                            continue;
                        }

                        // merge connected intervals
                        if (last.EndSac == current.StartSac ||
                            last.SuccessorSac == current.StartSac) // hot blocks....
                        {
                            last.EndSac = current.EndSac;
                            last.SuccessorSac = current.SuccessorSac;
                            continue;
                        }
                        yield return (last.StartSac, last.EndSac, last.DataAddress);
                        last = current;
                    }

                    // Emits the interval still pending when the group runs out.
                    yield return (last.StartSac, last.EndSac, last.DataAddress);
                }
            }
        }
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            if (IsPhi && DataAddress != null)
            {
                var addresses = string.Join(",", DataAddress);
                return "Phi: " + string.Join(", ", Lifetimes.Select(x=>$"[{x.StartSac}, {x.EndSac}) -> {{{addresses}}}]"));
            }
            return string.Join(", ", Lifetimes.Select(x => $"[{x.StartSac}, {x.EndSac}) -> {x.DataAddress}]"));
        }
    }
}
