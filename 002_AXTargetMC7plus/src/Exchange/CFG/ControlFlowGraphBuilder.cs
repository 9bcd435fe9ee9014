/*
 * Builds a control flow graph from the instruction and operand calls that pass through this
 * forwarder, while still passing each call on to the wrapped output. BeginInstruction decides for
 * each operator whether the instruction extends, starts or ends a basic block. For jump-like
 * operators it registers actions that run once AddDirectNative or AddImmediate delivers the
 * operand at a given index, which carries a label id or a slot number. Jumps to labels and JMP_OUT
 * jumps are only stored as block-id pairs during the stream, because their target blocks may not
 * exist yet. BuildControlFlowGraph turns these pairs into edges after the last instruction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AX.Target.Builder.Itf;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Scope = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope;

namespace AX.Target.MC7plus.Exchange.CFG
{
    /// <summary>
    /// Builds a control flow graph of an MC7+ code body.
    /// </summary>
    internal class ControlFlowGraphBuilder : Forwarder
    {
        /// <summary>
        /// Supplies the SAC stored with each statement; it is read when the statement is added,
        /// which for jumps is when the label operand arrives.
        /// </summary>
        [NotNull]
        private IMC7plusSACProvider SacProvider { get; }

        /// <summary>
        /// Starts with the entry and exit blocks and is returned as it is by BuildControlFlowGraph.
        /// </summary>
        [NotNull]
        private ControlFlowGraph ControlFlowGraph { get; } = new ControlFlowGraph();

        /// <summary>
        /// Gets or sets the current basic block.
        /// </summary>
        [CanBeNull]
        private MC7plusBasicBlock CurrentBasicBlock { get; set; }

        /// <summary>
        /// Source of ids for blocks that do not start at a label.
        /// </summary>
        [NotNull]
        private BlockIdProvider BlockIds { get; } = new BlockIdProvider();

        /// <summary>
        /// Jumps whose target label block may not exist yet, keyed by source block id with the
        /// label ids it jumps to; a jump list adds several targets to one key.
        /// </summary>
        [NotNull]
        private IDictionary<int, ICollection<int>> UnlinkedJumps { get; } =
            new Dictionary<int, ICollection<int>>();

        /// <summary>
        /// Maps a JMP slot number to the id of the first block started after that JMP; JMP_OUT
        /// edges are resolved through it.
        /// </summary>
        [NotNull]
        private IDictionary<int, int> JumpOutTargets { get; } = new Dictionary<int, int>();

        /// <summary>
        /// Id of each block that ends in JMP_OUT, mapped to the slot number it jumps out through.
        /// </summary>
        [NotNull]
        private IDictionary<int, int> UnlinkedJumpOuts { get; } = new Dictionary<int, int>();

        /// <summary>
        /// Slot of the last JMP, held until the next StartBasicBlock stores it in JumpOutTargets
        /// and clears it.
        /// </summary>
        private int? JumpOutSlotNumber { get; set; }

        /// <summary>
        /// Set when a block is finished, so the next statement opens a new block; true at start, so
        /// the first statement gets a block that follows the entry block.
        /// </summary>
        private bool StartNewBasicBlock { get; set; } = true;

        /// <summary>
        /// Actions of the current instruction only, run in the order they were added as matching
        /// operands arrive.
        /// </summary>
        [NotNull]
        private ICollection<AtOperandAction> OperandActions { get; } = new Collection<AtOperandAction>();

        public ControlFlowGraphBuilder([NotNull] IMC7plusSACProvider sacProvider, [NotNull] IMC7plusExchange2 output)
            : base(output)
        {
            this.SacProvider = sacProvider;
            // With no instructions at all, the current block stays the entry block, and
            // BuildControlFlowGraph links it straight to the exit block.
            this.CurrentBasicBlock = this.ControlFlowGraph.EntryBlock;
        }

        /// <summary>
        /// Completes the building process and returns the control flow graph.
        /// </summary>
        /// <returns>Built control flow graph.</returns>
        [NotNull]
        public ControlFlowGraph BuildControlFlowGraph()
        {
            // Call this only after every instruction has passed through: forward jumps name labels
            // whose blocks are created later, and GetBlock throws ArgumentException for a label
            // that never appeared.
            this.LinkJumpsToLabels();
            // A JMP_OUT whose slot was never set by a JMP makes this throw BuilderException.
            this.LinkJumpOutsToJumpInSuccessor();
            this.LinkLastBasicBlockToExitBlock();

            return this.ControlFlowGraph;
        }

        /// <inheritdoc />
        public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);

            // Actions left over from the previous instruction must not fire on this instruction's
            // operands.
            this.OperandActions.Clear();

            switch (plusOperator)
            {
                case PlusOperator.DESTINATION:
                    // The label id becomes the block id, and the new block is linked from the
                    // current one as fall-through. The DESTINATION statement then lands in this
                    // block because StartBasicBlock cleared StartNewBasicBlock. A label seen twice
                    // makes AddBlock throw.
                    this.AtOperandIndex(
                        operandIndex: 0,
                        labelId =>
                        {
                            this.StartBasicBlock(labelId);
                            this.AddStatementToBasicBlock(uid);
                        });
                    break;
                case PlusOperator.JMP:
                    // Operand 0 of JMP is remembered as a slot number; once the JMP's own block is
                    // finished, the next block started is recorded as that slot's jump-out target.
                    var jumpOutSlotNr = 0;
                    this.AtOperandIndex(
                        operandIndex: 0,
                        slotNr => jumpOutSlotNr = slotNr);

                    // The JMP statement is added only when operand 1 arrives; if it never arrives,
                    // the instruction is not recorded.
                    if (condFlag)
                    {
                        this.AtOperandIndex(
                            operandIndex: 1,
                            labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    }
                    else
                    {
                        this.AtOperandIndex(
                            operandIndex: 1,
                            labelId => this.FinishBasicBlockAtUnconditionalJump(labelId, uid));
                    }

                    // Added after the finishing action on the same operand, so it runs after it.
                    // Example: a JMP with slot 5 ends block 65535; the next plain statement opens
                    // block 65536, so JumpOutTargets[5] = 65536.
                    this.AtOperandIndex(
                        operandIndex: 1,
                        _ => this.JumpOutSlotNumber = jumpOutSlotNr);
                    break;
                case PlusOperator.JMP_IN:
                    if (condFlag)
                    {
                        this.AtOperandIndex(
                            operandIndex: 0,
                            labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    }
                    else
                    {
                        this.AtOperandIndex(
                            operandIndex: 0,
                            labelId => this.FinishBasicBlockAtUnconditionalJump(labelId, uid));
                    }
                    break;
                // LOOP is always handled as conditional, so its block keeps a fall-through edge.
                case PlusOperator.LOOP:
                {
                    this.AtOperandIndex(
                        operandIndex: 0,
                        labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    break;
                }
                // These operators carry their label at the operand index given and are all handled
                // as conditional jumps, keeping the fall-through edge.
                case PlusOperator.PAR_STRING2_GOTO:
                case PlusOperator.SERIAL_LIN_JUMP2:
                    this.AtOperandIndex(
                        operandIndex: 1,
                        labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    break;
                case PlusOperator.SERIAL_LIN_JUMP:
                    this.AtOperandIndex(
                        operandIndex: 2,
                        labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    break;
                case PlusOperator.SERIAL_JMP_BUF:
                case PlusOperator.S_READ_BUF_JUMP:
                    this.AtOperandIndex(
                        operandIndex: 3,
                        labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    break;
                case PlusOperator.SMB_JUMP:
                    this.AtOperandIndex(
                        operandIndex: 4,
                        labelId => this.FinishBasicBlockAtConditionalJump(labelId, uid));
                    break;
                // Operand 0 is a slot number, not a label; the edge is made later through
                // JumpOutTargets.
                case PlusOperator.JMP_OUT:
                    this.AtOperandIndex(
                        operandIndex: 0,
                        slotNr => this.FinishBasicBlockAtJumpOut(slotNr, uid, condFlag));
                    break;
                // The statement is added right away; every operand from index 3 upward is then
                // taken as a label target.
                case PlusOperator.JML:
                    this.FinishBasicBlockAtJumpList(uid);
                    break;
                case PlusOperator.RET:
                case PlusOperator.RESTORE44:
                case PlusOperator.FB_RET:
                case PlusOperator.FC_RET:
                case PlusOperator.RET_NO_OSU:
                    // A conditional return keeps the fall-through edge besides the edge to the
                    // exit block.
                    this.FinishBasicBlockAtReturn(uid, condFlag);
                    break;
                default:
                    this.AddStatementToBasicBlock(uid);
                    break;
            }
        }

        public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            // Actions run before forwarding. Only native and immediate operands can trigger them;
            // other operand kinds never feed a label or a slot.
            this.ConsumeMatchingOperandActions(this.CurrentOperandIndex, (int)nr);
            base.AddDirectNative(uid, scope, location, nr);
        }

        public override void AddImmediate(int uid, PlusType type, ulong constant)
        {
            this.ConsumeMatchingOperandActions(this.CurrentOperandIndex, (int)constant);
            base.AddImmediate(uid, type, constant);
        }

        private void AtOperandIndex(uint operandIndex, Action<int> action)
        {
            this.OperandActions.Add(new AtOperandAction(index => index == operandIndex, action));
        }

        /// <summary>
        /// Matches each operand from startIndex upward, which fits jump lists of any length.
        /// </summary>
        private void FromOperandIndices(uint startIndex, Action<int> action)
        {
            this.OperandActions.Add(new AtOperandAction(index => index >= startIndex, action));
        }

        private void ConsumeMatchingOperandActions(int operandIndex, int value)
        {
            // Several actions may match one operand, and they run in the order they were
            // registered.
            foreach (var action in this.OperandActions.Where(a => a.ShouldExecute(operandIndex)))
            {
                action.Execute(value);
            }
        }

        private void FinishBasicBlockAtUnconditionalJump(int labelId, int uid)
        {
            this.FinishBasicBlockAtConditionalJump(labelId, uid);
            // With no current block, the next block started gets no fall-through edge from this
            // one.
            this.CurrentBasicBlock = null;
        }

        private void FinishBasicBlockAtConditionalJump(int labelId, int uid)
        {
            this.AddStatementToBasicBlock(uid);
            // Not null here, because AddStatementToBasicBlock always leaves a current block. The
            // block is only flagged as finished, so the next block links to it as fall-through.
            this.StoreJumpToLabel(this.CurrentBasicBlock!.Id, labelId);
            this.FinishBasicBlock();
        }

        private void FinishBasicBlockAtJumpList(int uid)
        {
            this.AddStatementToBasicBlock(uid);
            // Captured now, so the deferred label actions add edges from this block.
            var currentBlockId = this.CurrentBasicBlock!.Id;
            this.FromOperandIndices(
                startIndex: 3,
                labelId => this.StoreJumpToLabel(currentBlockId, labelId));
            this.FinishBasicBlock();
        }

        private void StoreJumpToLabel(int fromBlockId, int labelId)
        {
            // A label stored twice for one block is linked twice later.
            if (this.UnlinkedJumps.TryGetValue(fromBlockId, out var targets))
            {
                targets.Add(labelId);
            }
            else
            {
                this.UnlinkedJumps[fromBlockId] = new Collection<int> { labelId };
            }
        }

        private void FinishBasicBlockAtReturn(int uid, bool conditional)
        {
            this.AddStatementToBasicBlock(uid);
            // The exit block always exists, so this edge needs no deferral.
            this.CurrentBasicBlock!.Link(this.ControlFlowGraph.ExitBlock);
            this.FinishBasicBlock();

            if (!conditional)
            {
                this.CurrentBasicBlock = null;
            }
        }

        private void FinishBasicBlockAtJumpOut(int slotNr, int uid, bool conditional)
        {
            this.AddStatementToBasicBlock(uid);
            // A later JMP_OUT from the same block would overwrite this slot.
            this.UnlinkedJumpOuts[this.CurrentBasicBlock!.Id] = slotNr;
            this.FinishBasicBlock();

            if (!conditional)
            {
                this.CurrentBasicBlock = null;
            }
        }

        private void AddStatementToBasicBlock(int uid)
        {
            var currentSac = (int)this.SacProvider.GetCurrentSAC();
            // A block is opened with a generated id only after the previous one was finished;
            // otherwise the statement joins the current block.
            if (this.StartNewBasicBlock)
            {
                this.StartBasicBlock(this.BlockIds.GetNext());
            }

            this.CurrentBasicBlock!.AddStatement(uid, currentSac);
        }

        private void StartBasicBlock(int newBlockId)
        {
            var currentBlock = this.CurrentBasicBlock;
            this.CurrentBasicBlock = new MC7plusBasicBlock(newBlockId);
            // A null previous block means it ended with an unconditional jump or return, so no
            // fall-through edge is added.
            currentBlock?.Link(this.CurrentBasicBlock);
            this.ControlFlowGraph.AddBlock(this.CurrentBasicBlock);

            // Whichever block starts first after a JMP, whether at a label or with a generated id,
            // becomes that slot's jump-out target.
            if (this.JumpOutSlotNumber is not null)
            {
                this.JumpOutTargets[this.JumpOutSlotNumber.Value] = this.CurrentBasicBlock.Id;
                this.JumpOutSlotNumber = null;
            }

            this.StartNewBasicBlock = false;
        }

        private void FinishBasicBlock()
        {
            this.StartNewBasicBlock = true;
        }

        private void LinkJumpsToLabels()
        {
            foreach (var tuple in this.UnlinkedJumps)
            {
                foreach (var to in tuple.Value)
                {
                    this.LinkBlocks(tuple.Key, to);
                }
            }

            // Emptied after linking, so the stored jumps are not linked again.
            this.UnlinkedJumps.Clear();
        }

        /// <summary>
        /// Example: UnlinkedJumpOuts {65540: 5} and JumpOutTargets {5: 65536} give the edge 65540 →
        /// 65536.
        /// </summary>
        private void LinkJumpOutsToJumpInSuccessor()
        {
            foreach (var tuple in this.UnlinkedJumpOuts)
            {
                var jumpOutSlot = tuple.Value;
                if (!this.JumpOutTargets.TryGetValue(jumpOutSlot, out var to))
                {
                    throw new BuilderException($"No JMP_OUT target found for LOCAL SLOT 32 {jumpOutSlot} at block ID {tuple.Key}");
                }

                this.LinkBlocks(tuple.Key, to);
            }
        }

        private void LinkLastBasicBlockToExitBlock()
        {
            // The current block is null when the code ends with an unconditional jump or return;
            // no path then falls off the end.
            if (this.CurrentBasicBlock == null)
            {
                return;
            }

            // This check avoids a second edge when a conditional return in the last block has
            // already linked it.
            if (!this.CurrentBasicBlock.Successors.Contains(this.ControlFlowGraph.ExitBlock))
            {
                this.CurrentBasicBlock.Link(this.ControlFlowGraph.ExitBlock);
            }
        }

        private void LinkBlocks(int from, int to)
        {
            var fromBlock = this.ControlFlowGraph.GetBlock(from);
            var toBlock = this.ControlFlowGraph.GetBlock(to);
            fromBlock.Link(toBlock);
        }

        private sealed class BlockIdProvider
        {
            /// <summary>
            /// Generated ids start at char.MaxValue (65535) and grow by one per call, which keeps
            /// them apart from any label id below that value.
            /// </summary>
            private int PoolOfBlockIds { get; set; } = char.MaxValue;

            public int GetNext()
            {
                return this.PoolOfBlockIds++;
            }
        }

        /// <summary>
        /// Pairs an operand-index test with the action that receives that operand's value.
        /// </summary>
        private readonly struct AtOperandAction
        {
            private Predicate<int> OperandIndexIs { get; }
            private Action<int> Do { get; }

            public AtOperandAction(Predicate<int> operandIndexIs, Action<int> @do)
            {
                this.OperandIndexIs = operandIndexIs;
                this.Do = @do;
            }

            public bool ShouldExecute(int operandIndex) => this.OperandIndexIs(operandIndex);

            public void Execute(int value) => this.Do(value);
        }
    }
}
