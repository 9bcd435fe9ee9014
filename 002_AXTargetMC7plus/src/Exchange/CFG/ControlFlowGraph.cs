using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Exchange.CFG
{
    /// <summary>
    /// Represents an MC7+ code body as <see cref="MC7plusBasicBlock">basic blocks</see>.
    /// </summary>
    [DebuggerDisplay("Count={BasicBlocks.Count}")]
    internal class ControlFlowGraph
    {
        /// <summary>
        /// Gets the basic blocks.
        /// </summary>
        [NotNull, ItemNotNull]
        public IReadOnlyList<MC7plusBasicBlock> Blocks => this.BasicBlocks.AsReadOnly();

        /// <summary>
        /// Gets the basic blocks.
        /// </summary>
        [NotNull, ItemNotNull]
        private List<MC7plusBasicBlock> BasicBlocks { get; } = new List<MC7plusBasicBlock>();

        /// <summary>
        /// Gets the dummy entry block.
        /// </summary>
        [NotNull]
        public MC7plusBasicBlock EntryBlock { get; } = MC7plusBasicBlock.NewEntryBlock();

        /// <summary>
        /// Gets the dummy exit block.
        /// </summary>
        [NotNull]
        public MC7plusBasicBlock ExitBlock { get; } = MC7plusBasicBlock.NewExitBlock();

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlFlowGraph"/> class.
        /// </summary>
        public ControlFlowGraph()
        {
            // Entry and exit are inserted first, so a fresh graph holds exactly two blocks;
            // ContainsOnlyEntryAndExit depends on this.
            this.AddBlock(this.EntryBlock);
            this.AddBlock(this.ExitBlock);
        }

        /// <summary>
        /// Adds a <paramref name="basicBlock"/>.
        /// </summary>
        /// <param name="basicBlock">Basic block to add.</param>
        public void AddBlock([NotNull] MC7plusBasicBlock basicBlock)
        {
            // The list is kept sorted by the block comparison, so binary search both finds
            // duplicates and gives the insertion point.
            var idx = this.BasicBlocks.BinarySearch(basicBlock);
            // A non-negative index means an equal block already exists.
            if (idx > -1)
            {
                throw new ArgumentException($"Tried to add the block {basicBlock.Id} again.");
            }
            // A negative result is the bitwise complement of the insertion point; inserting there
            // keeps the list sorted.
            this.BasicBlocks.Insert(~idx, basicBlock);
        }

        /// <summary>
        /// Searches the <see cref="MC7plusBasicBlock"/> with the specified <paramref name="id"/> within this <see cref="ControlFlowGraph"/>.
        /// </summary>
        /// <param name="id">Block id.</param>
        /// <returns>Basic block.</returns>
        /// <exception cref="ArgumentException">Thrown if the specified block with <paramref name="id"/> is not part of this CFG.</exception>
        [NotNull]
        public MC7plusBasicBlock GetBlock(int id)
        {
            if (this.TryGetBlock(id, out var block))
            {
                return block;
            }
            throw new ArgumentException($"The basic block {id} is not part of this CFG.");
        }

        /// <summary>
        /// Tries to find the <see cref="MC7plusBasicBlock"/> with the specified <paramref name="id"/> within this <see cref="ControlFlowGraph"/>.
        /// </summary>
        /// <param name="id">Block id.</param>
        /// <param name="basicBlock">Found basic block, or <see langword="null"/>.</param>
        /// <returns><see langword="true"/> if the block was found.</returns>
        public bool TryGetBlock(int id, out MC7plusBasicBlock basicBlock)
        {
            // A temporary block with only the id is used as the search key, so lookup relies on
            // blocks comparing by id.
            var idx = this.BasicBlocks.BinarySearch(new MC7plusBasicBlock(id));
            if (idx > -1)
            {
                basicBlock = this.BasicBlocks[idx];
                return true;
            }
            basicBlock = null;
            return false;
        }

        /// <summary>
        /// Checks whether the <paramref name="basicBlock"/> is part of this CFG.
        /// </summary>
        /// <param name="basicBlock">Basic block to check.</param>
        /// <returns><see langword="true"/> if this CFG contains the <paramref name="basicBlock"/>.</returns>
        public bool Contains([NotNull] MC7plusBasicBlock basicBlock)
        {
            return this.BasicBlocks.BinarySearch(basicBlock) > -1;
        }

        /// <summary>
        /// Determines whether this <see cref="ControlFlowGraph"/> contains only the <see cref="EntryBlock"/> and <see cref="ExitBlock"/>.
        /// </summary>
        /// <returns><c>true</c> if this <see cref="ControlFlowGraph"/> only contains the entry and exit block.</returns>
        public bool ContainsOnlyEntryAndExit()
        {
            // Only correct while entry and exit are always present and blocks are never removed;
            // both hold in this class.
            return this.BasicBlocks.Count == 2;
        }
    }
}
