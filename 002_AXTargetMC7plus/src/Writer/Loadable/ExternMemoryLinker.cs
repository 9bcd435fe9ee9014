using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.MC7plus.Writer.Loadable
{
    /// <summary>
    ///     Links references to <see cref="Memory.LinkableAllocation"/>s in extern memory, e.g.
    ///     "L NADDR2 CC17F8ADH REF {1 '#P4-0001[AR2,=SYM_P_0_8_#2432]'}" (load a
    ///     link-able address). Resolved references are rewritten into indexed or direct address instructions;
    ///     unresolved ones are left unchanged.
    /// </summary>
    /// <seealso cref="BasicBlock"/>
    /// <seealso cref="IExchange"/>
    internal class ExternMemoryLinker
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ExternMemoryLinker"/> class.
        /// </summary>
        /// <param name="definitionsTable">The <see cref="IDefinitionsTable"/>.</param>
        public ExternMemoryLinker([NotNull] IDefinitionsTable definitionsTable)
        {
            DefinitionsTable = definitionsTable;
        }

        /// <summary>
        ///     Gets the (current) global <see cref="IDefinitionsTable"/>.
        /// </summary>
        /// <value>
        ///     The (current) global <see cref="IDefinitionsTable"/>.
        /// </value>
        [NotNull]
        private IDefinitionsTable DefinitionsTable { get; }

        /// <summary>
        ///     Links the EXTERN_MEMORY references in <paramref name="function"/>.
        /// </summary>
        /// <param name="function">The <see cref="IMC7plusFunction"/> to rewrite.</param>
        public void Link([NotNull] IMC7plusFunction function)
        {
            var memoryDefinitions = new List<LinkableAllocation>();
            // Only extern-memory callee entries that the definitions table resolves to a
            // LinkableAllocation are considered; all others stay as they are.
            foreach (var entry in function.CalleeList.Where(e => e.IsExternMemory))
            {
                var symbol = entry.LinkerSymbol;
                if (DefinitionsTable.GetDefinition(in symbol) is LinkableAllocation allocation)
                {
                    memoryDefinitions.Add(allocation);
                }
            }

            // With nothing to resolve, the basic blocks are left untouched and no rewriting pass
            // runs.
            if (memoryDefinitions.Count == 0)
            {
                return;
            }

            // These two sets are shared by every basic block, so a pointer marked as non type safe
            // in one block is also downgraded in the blocks processed after it.
            var linkedCalleeListIndices = new HashSet<uint>();
            var nonTypeSafePointerNumbers = new HashSet<uint>();
            foreach (var basicBlock in function.BasicBlocks)
            {
                var input = new BufferedExchanger();
                var output = new NaddrIndexLinker(input, function.CalleeList, DefinitionsTable, memoryDefinitions, linkedCalleeListIndices, nonTypeSafePointerNumbers);

                // Each block is streamed through the linker into a buffer and then replaced, so
                // its instructions are never read and written at the same time.
                basicBlock.WriteTo(output);

                basicBlock.Replace(input);
            }

            // Linked entries are removed only after all blocks have been rewritten, because the
            // indices captured during rewriting refer to the list before removal.
            function.CalleeList.RemoveEntries(linkedCalleeListIndices);
        }

        /// <summary>
        ///     Links <see cref="PlusOperator.NADDR_EXTERN_MEMORY"/> instruction.
        /// </summary>
        /// <seealso cref="Forwarder"/>
        private class NaddrIndexLinker : Forwarder
        {
            /// <summary>
            ///     Initializes a new instance of the <see cref="NaddrIndexLinker"/> class.
            /// </summary>
            /// <param name="output">The output where <see cref="IMC7plusExchange2"/> instructions are written to.</param>
            /// <param name="calleeList">The <see cref="ICalleeList"/>.</param>
            /// <param name="definitionsTable">The <see cref="IDefinitionsTable"/>.</param>
            /// <param name="memoryDefinitions">The <see cref="Memory.LinkableAllocation"/>s in extern memory.</param>
            /// <param name="linkedCalleeListIndices">The linked <see cref="CalleeListEntry.Index"/>s.</param>
            /// <param name="nonTypeSafePointerNumbers">The numbers of non type safe pointers.</param>
            public NaddrIndexLinker([NotNull] IMC7plusExchange2 output, [NotNull] ICalleeList calleeList, [NotNull] IDefinitionsTable definitionsTable, [NotNull] [ItemNotNull] IList<LinkableAllocation> memoryDefinitions, [NotNull] ICollection<uint> linkedCalleeListIndices, [NotNull] ICollection<uint> nonTypeSafePointerNumbers)
                : base(output)
            {
                CalleeList = calleeList;
                DefinitionsTable = definitionsTable;
                MemoryDefinitions = memoryDefinitions;
                LinkedCalleeListIndices = linkedCalleeListIndices;
                NonTypeSafePointerNumbers = nonTypeSafePointerNumbers;
            }

            /// <summary>
            ///     Gets the global <see cref="ICalleeList"/>.
            /// </summary>
            /// <value>
            ///     The global <see cref="ICalleeList"/>.
            /// </value>
            [NotNull]
            private ICalleeList CalleeList { get; }

            /// <summary>
            ///     Gets the (current) global <see cref="IDefinitionsTable"/>.
            /// </summary>
            /// <value>
            ///     The (current) global <see cref="IDefinitionsTable"/>.
            /// </value>
            [NotNull]
            private IDefinitionsTable DefinitionsTable { get; }

            /// <summary>
            ///     Gets the <see cref="Memory.LinkableAllocation"/>.
            /// </summary>
            /// <value>
            ///     The <see cref="Memory.LinkableAllocation"/>.
            /// </value>
            [NotNull]
            [ItemNotNull]
            private IList<LinkableAllocation> MemoryDefinitions { get; }

            /// <summary>
            ///     Gets the linked <see cref="CalleeListEntry.Index"/>s.
            /// </summary>
            /// <value>
            ///     The linked <see cref="CalleeListEntry.Index"/>s.
            /// </value>
            [NotNull]
            private ICollection<uint> LinkedCalleeListIndices { get; }

            /// <summary>
            ///     Gets the numbers of non type safe pointers.
            /// </summary>
            /// <value>
            ///     The numbers of non type safe pointers.
            /// </value>
            [NotNull]
            private ICollection<uint> NonTypeSafePointerNumbers { get; }

            /// <summary>
            ///     Gets or sets the current <see cref="StatementCapture"/> during rewriting.
            /// </summary>
            /// <value>
            ///     The <see cref="StatementCapture"/>.
            /// </value>
            [CanBeNull]
            private StatementCapture? NaddrIndexCapture { get; set; }

            /// <summary>
            ///     Gets or sets the operand index of the length for <see cref="StatementCapture.lenCapture"/>.
            /// </summary>
            /// <value>
            ///     The operand index or null if not capturing.
            /// </value>
            private int? CaptureLenAtOperand { get; set; }

            /// <summary>
            ///     Gets or sets the operand index of the <see cref="CalleeListEntry.Index"/> for
            ///     <see cref="StatementCapture.calleeListIndex"/> and <see cref="StatementCapture.allocation"/>.
            /// </summary>
            /// <value>
            ///     The operand index or null if not capturing.
            /// </value>
            private int? CaptureCalleeListIndexAtOperand { get; set; }

            /// <summary>
            ///     Gets or sets the operand index of offset for <see cref="StatementCapture.offset"/>.
            /// </summary>
            /// <value>
            ///     The operand index or null if not capturing.
            /// </value>
            private int? CaptureOffsetAtOperand { get; set; }

            public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
            {
                // A captured NADDR instruction is finished only when the next instruction begins,
                // since only then are all of its operands known.
                if (NaddrIndexCapture != null)
                {
                    LinkNaddrIndex();
                }

                // The per-instruction capture state is reset here, so no operand positions carry
                // over from one instruction to the next.
                CurrentOperandIndex = 0;
                NaddrIndexCapture = null;
                CaptureLenAtOperand = null;
                CaptureCalleeListIndexAtOperand = null;
                CaptureOffsetAtOperand = null;

                // Only extern-memory NADDR instructions are held back; every other instruction is
                // forwarded unchanged.
                if (plusOperator is PlusOperator.NADDR_EXTERN_MEMORY or PlusOperator.NADDR_EXTERN_MEMORY_IDX)
                {
                    NaddrIndexCapture = new StatementCapture { uid = uid, plusOperator = plusOperator, condition = condition, condFlag = condFlag, enoFlag = enoFlag, stwFlag = stwFlag, writeFlag = writeFlag, noIntFlag = noIntFlag, negatedFlag = negatedFlag };
                    if (plusOperator == PlusOperator.NADDR_EXTERN_MEMORY_IDX)
                    {
                        // The IDX form carries a length operand first, which moves the callee-list
                        // index to operand 1.
                        CaptureLenAtOperand = 0;
                        CaptureCalleeListIndexAtOperand = 1;
                    }
                    else
                    {
                        CaptureCalleeListIndexAtOperand = 0;
                    }
                }
                else
                {
                    base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
                }
            }

            public override void AddImmediate(int uid, PlusType type, ulong constant)
            {
                if (NaddrIndexCapture == null)
                {
                    base.AddImmediate(uid, type, constant);
                    return;
                }

                if (CurrentOperandIndex == CaptureLenAtOperand)
                {
                    // The length operand is stored as a replay action so it can be written after
                    // whichever instruction header is finally chosen.
                    NaddrIndexCapture.lenCapture = ex => ex.AddImmediate(uid, type, constant);

                    CaptureLenAtOperand = null;
                }
                else if (CurrentOperandIndex == CaptureCalleeListIndexAtOperand)
                {
                    var calleeListIndex = (uint)constant;
                    var entryToResolve = CalleeList.GetAt(calleeListIndex);
                    var allocation = MemoryDefinitions.FirstOrDefault(d => d.Symbol == entryToResolve.LinkerSymbol)?.Allocation;
                    // When no allocation matches, the held instruction is emitted as it was and
                    // capture stops, so its remaining operands pass straight through.
                    if (allocation == null)
                    {
                        Output.BeginInstruction(NaddrIndexCapture.uid, NaddrIndexCapture.plusOperator, NaddrIndexCapture.condition, NaddrIndexCapture.condFlag, NaddrIndexCapture.enoFlag, NaddrIndexCapture.stwFlag, NaddrIndexCapture.writeFlag, NaddrIndexCapture.noIntFlag, NaddrIndexCapture.negatedFlag);
                        NaddrIndexCapture.lenCapture?.Invoke(Output);

                        Output.AddImmediate(uid, type, constant);

                        NaddrIndexCapture = null;
                    }
                    else
                    {
                        NaddrIndexCapture.calleeListIndex = calleeListIndex;
                        NaddrIndexCapture.allocation = allocation;

                        CaptureCalleeListIndexAtOperand = null;
                        // The offset follows the callee-list index, Index, Crc and pointer
                        // operands; for example with the index at operand 1 the offset is read at
                        // operand 5.
                        CaptureOffsetAtOperand = CurrentOperandIndex + 4; // NADDR_EXTERN_MEM(IDX) [<dw(len)>] <#CalleeListIndex> <Index> <Crc> <&Pointer> <#Offset>
                    }
                }
                else if (CurrentOperandIndex == CaptureOffsetAtOperand)
                {
                    CaptureOffsetAtOperand = null;
                    NaddrIndexCapture.offset = (uint)constant;
                }

                // Every immediate advances the operand position, including the ones that are
                // captured and never forwarded.
                CurrentOperandIndex++;
            }

            public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
            {
                if (NaddrIndexCapture == null)
                {
                    base.AddDirectNative(uid, scope, location, nr);
                    return;
                }

                // While capturing, the native slot is held as the pointer operand for the
                // rewritten instruction instead of being forwarded.
                NaddrIndexCapture.pointer = new NativeSlot(scope, location, nr);
                CurrentOperandIndex++;
            }

            public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
            {
                // Pointers set by a direct address rewrite are listed as non type safe, so every
                // later indirect access through them has its type-safe flag cleared.
                if (typeSafeFlag && NonTypeSafePointerNumbers.Contains(ptrNr))
                {
                    typeSafeFlag = false;
                }

                base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
            }

            /// <summary>
            ///     Links the NADDR_EXTERN_MEMORY instruction.
            /// </summary>
            private void LinkNaddrIndex()
            {
                var calleeListIndex = NaddrIndexCapture.calleeListIndex;
                var allocation = NaddrIndexCapture.allocation;
                // An allocation in a data block becomes an indexed access through an intern callee
                // entry for that block; anything else becomes a direct area access.
                if (allocation.Address.Symbol is LinkerSymbol symbol && DefinitionsTable.GetDefinition(in symbol) is DataBlock dataBlock)
                {
                    var entry = CalleeList.GetOrAddInternSymbol(dataBlock.Symbol, BlockType.DB, dataBlock.Signature);
                    // The written offset is the allocation's bit offset plus the captured offset;
                    // for example 16 plus 8 gives 24.
                    WriteNaddrIndex(entry.Index, entry.Crc, allocation.Address.Area, (uint)(allocation.Address.Offset.OffsetBits + NaddrIndexCapture.offset));
                }
                else
                {
                    WriteNaddrDirect(allocation.Address.Area, (uint)(allocation.Address.Offset.OffsetBits + NaddrIndexCapture.offset));
                    // A direct address carries no type information, so the pointer number is
                    // recorded and later indirect accesses through it are downgraded.
                    NonTypeSafePointerNumbers.Add(NaddrIndexCapture.pointer.Number);
                }

                // The original extern-memory callee entry is marked here and removed once every
                // block of the function has been rewritten.
                LinkedCalleeListIndices.Add(calleeListIndex);
            }

            /// <summary>
            ///     Writes the "NADDR_INDEX [area] [dw#len] [dw#16#crc16] [%POINTER NUMBER= n] [dw#16#pc] [NativeSlot] %xxxxx|dw#16#offset "
            /// </summary>
            /// <param name="index">The index of the entry in the global <see cref="ICalleeList"/>.</param>
            /// <param name="crc">The calculated entry crc16.</param>
            /// <param name="area">The DOL area.</param>
            /// <param name="offset">The offset to the linker symbol.</param>
            private void WriteNaddrIndex(uint index, uint crc, Area area, uint offset)
            {
                // The original instruction header is kept and only the operands are replaced by
                // the resolved index, crc, pointer, area and offset.
                Output.BeginInstruction(NaddrIndexCapture.uid, NaddrIndexCapture.plusOperator, NaddrIndexCapture.condition, NaddrIndexCapture.condFlag, NaddrIndexCapture.enoFlag, NaddrIndexCapture.stwFlag, NaddrIndexCapture.writeFlag, NaddrIndexCapture.noIntFlag, NaddrIndexCapture.negatedFlag);
                NaddrIndexCapture.lenCapture?.Invoke(Output);

                Output.AddImmediate(0, PlusType.UnsignedInt32, index);
                Output.AddImmediate(0, PlusType.UnsignedInt32, crc);
                Output.WithOperand(NaddrIndexCapture.pointer);
                Output.AddImmediate(0, PlusType.UnsignedInt8, (ulong)area);
                Output.AddImmediate(0, PlusType.UnsignedInt16, offset);
            }

            /// <summary>
            ///     Writes the "NADDR_DIRECT [area] [dw#len] [%POINTER NUMBER= n] [dw#16#offset]".
            /// </summary>
            /// <param name="area">The DOL area.</param>
            /// <param name="offset">The offset to the hardware resource.</param>
            private void WriteNaddrDirect(Area area, uint offset)
            {
                // The plain and IDX forms map to their direct counterparts, so the length operand
                // replayed next stays valid.
                var plusOperator = NaddrIndexCapture.plusOperator == PlusOperator.NADDR_EXTERN_MEMORY ? PlusOperator.NADDR_DIRECT : PlusOperator.NADDR_DIRECT_IDX;
                Output.BeginInstruction(NaddrIndexCapture.uid, plusOperator, NaddrIndexCapture.condition, NaddrIndexCapture.condFlag, NaddrIndexCapture.enoFlag, NaddrIndexCapture.stwFlag, NaddrIndexCapture.writeFlag, NaddrIndexCapture.noIntFlag, NaddrIndexCapture.negatedFlag);
                NaddrIndexCapture.lenCapture?.Invoke(Output);
                Output.WithOperand(NaddrIndexCapture.pointer);
                Output.AddDirectArea(0, area, offset);
            }

            /// <summary>
            ///     Holds the capture state of a [NADDR_EXTERN_MEMORY|NADDR_EXTERN_MEMORY_IDX] instruction while it is parsed.
            /// </summary>
            private class StatementCapture
            {
                public int uid;
                public PlusOperator plusOperator;
                public PlusCondition condition;
                public bool condFlag;
                public bool enoFlag;
                public bool stwFlag;
                public bool writeFlag;
                public bool noIntFlag;
                public bool negatedFlag;
                [CanBeNull]
                public Action<IMC7plusExchange2>? lenCapture;
                public uint calleeListIndex;
                public uint offset;
                public NativeSlot pointer;
                public Pointer allocation;
            }
        }
    }
}
