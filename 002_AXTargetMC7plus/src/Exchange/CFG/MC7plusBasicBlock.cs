/*
 * Models one node of a control-flow graph over MC7+ code. A block records the unique ids of its
 * statements and the range of sac values they span, which must be added in non-decreasing order.
 * Link wires blocks together and keeps the successor and predecessor lists mirrored. Entry and
 * exit blocks are sentinels made by the factory methods: they take the smallest and largest
 * possible Id, so ordering by Id through CompareTo puts them at the ends, and they refuse
 * statements.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using AX.Target.Builder.Itf;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Exchange.CFG
{
    /// <summary>
    /// This class represents a block of code which is executed as a single unit,
    /// without jumps into or out of it from outside.
    /// </summary>
    internal class MC7plusBasicBlock : IComparable<MC7plusBasicBlock>
    {
        public int Id { get; }
        /// <summary>
        /// StartSac and EndSac stay -1 until the first statement is added. After that, StartSac
        /// holds the first sac and EndSac holds the latest one.
        /// </summary>
        public int StartSac { get; private set; }
        public int EndSac { get; private set; }

        public bool IsEntryBlock { get; private set; }
        public bool IsExitBlock { get; private set; }

        [NotNull]
        [ItemNotNull]
        private readonly List<MC7plusBasicBlock> predecessors = new List<MC7plusBasicBlock>();
        [NotNull]
        [ItemNotNull]
        public IReadOnlyCollection<MC7plusBasicBlock> Predecessors => predecessors;

        [NotNull]
        [ItemNotNull]
        private readonly List<MC7plusBasicBlock> successors = new List<MC7plusBasicBlock>();
        [NotNull]
        [ItemNotNull]
        public IReadOnlyCollection<MC7plusBasicBlock> Successors => successors;

        [NotNull]
        private readonly List<int> statementUIds = new List<int>();
#pragma warning disable CA1819 // call stack performance, readonly property is not modified.
        public IReadOnlyList<int> StatementUIds => statementUIds;
#pragma warning restore CA1819

        /// <summary>
        /// This depends on the -1 marker; once a statement is added, StartSac is at least 0 because
        /// a negative sac is rejected.
        /// </summary>
        public bool HasStatements => StartSac != -1;


        public MC7plusBasicBlock(int id)
        {
            Id = id;
            StartSac = -1;
            EndSac = -1;
        }

        /// <summary>
        /// Every check runs before any state changes, so a rejected call leaves the block
        /// unchanged.
        /// </summary>
        public void AddStatement(int uid, int sac)
        {
            if (IsEntryBlock || IsExitBlock) {
                throw new BuilderException("Entry or Exit blocks cannot contain statements.");
            }
            if (uid < 0) {
                throw new ArgumentException("uid");
            }
            if (sac < 0) {
                throw new ArgumentException("sac");
            }
            // Sac values must not decrease. With EndSac 12, a sac of 12 or 15 is accepted and 10
            // throws. In an empty block EndSac is -1, so any non-negative sac passes.
            if (sac < EndSac) {
                throw new BuilderException(
                    $"New statement ({sac}) lies before current end of this block ({EndSac}).");
            }
            if (StartSac == -1) {
                StartSac = sac;
            }

            EndSac = sac;
            statementUIds.Add(uid);
        }

        /// <summary>
        /// Both sides are updated, so the successor's Predecessors lists this block. Duplicates are
        /// not filtered, so linking the same pair twice records the edge twice.
        /// </summary>
        public void Link(MC7plusBasicBlock successor)
        {
            successors.Add(successor);
            successor.predecessors.Add(this);
        }

        public int CompareTo([NotNull] MC7plusBasicBlock other)
        {
            if (other == null) {
                throw new ArgumentNullException(nameof(other));
            }
            return Id.CompareTo(other.Id);
        }

        [NotNull]
        public static MC7plusBasicBlock NewEntryBlock() {
            // No other Id compares lower than int.MinValue under CompareTo.
            return new MC7plusBasicBlock(int.MinValue) {
                IsEntryBlock = true
            };
        }

        [NotNull]
        public static MC7plusBasicBlock NewExitBlock() {
            // No other Id compares higher than int.MaxValue under CompareTo.
            return new MC7plusBasicBlock(int.MaxValue) {
                IsExitBlock = true
            };
        }

        public override string ToString()
        {
            string suc = string.Join(",", Successors.Select(s => s.Id));
            string pre = string.Join(",", Predecessors.Select(s => s.Id));
            if (IsEntryBlock) {
                return "[Entry]: Suc: " + suc;
            } else if (IsExitBlock) {
                return "[Exit]: Pre: " + pre;
            } else {
                return $"[{Id}] Pre: {pre}, Suc: {suc}";
            }
        }
    }
}
