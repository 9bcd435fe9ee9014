/*
 * Inlines a call to a function whose body is a single basic block by replaying the caller's call
 * sequence through a rewriting forwarder into a buffer. CallInlineChecker first scans the callee's
 * block and rejects it if it touches direct areas, data blocks or natives outside four scopes.
 * CallInliner then forwards the caller's instructions unchanged, except argument slots and the
 * call instruction itself. In place of the call instruction it streams the callee's block through
 * BlockSlotToVirtualMapper. The inliner and the mapper share one slot map, so a caller argument
 * and the matching callee parameter resolve to the same fresh caller value.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code {
    internal class InlineCall
    {
        /// <summary>
        /// Scope, location and operator values are used only through these names; the rest of the
        /// class compares against the names, never the raw numbers.
        /// </summary>
        private const Scope TempScope = (Scope)5;
        private const Scope ArgumentScope = (Scope)7;
        private const Scope ParameterScope = (Scope)8;
        private const Scope LocalScope = (Scope)17;

        private const Location PointerLocation = (Location)1;

        private const PlusOperator LoadCalleeOperator = (PlusOperator)63;
        private const PlusOperator LoadCalleeSecondOperandOperator = (PlusOperator)65;
        private const PlusOperator BlockEntryOperator = (PlusOperator)254;
        private const PlusOperator PrepareCallOperator = (PlusOperator)266;
        private const PlusOperator CallCalleeOperator = (PlusOperator)269;
        private const PlusOperator CallOperator = (PlusOperator)270;
        private const PlusOperator CallWithResultOperator = (PlusOperator)271;
        private const PlusOperator BeginParametersOperator = (PlusOperator)273;
        private const PlusOperator EndParametersOperator = (PlusOperator)274;
        private const PlusOperator BeginResultsOperator = (PlusOperator)275;
        private const PlusOperator EndResultsOperator = (PlusOperator)276;
        private const PlusOperator ReturnOperator = (PlusOperator)367;

        /// <summary>
        /// Returns null when the callee cannot be inlined; otherwise returns the buffer holding the
        /// rewritten call sequence, and the caller's function gains new values and callee-list
        /// entries along the way.
        /// </summary>
        [CanBeNull]
        public static BufferedExchanger TryInline([ItemNotNull, NotNull] IEnumerable<System.Action<IMC7plusExchange2>> callToInline, [NotNull] IMC7plusFunction caller, [NotNull] IMC7plusFunction callee)
        {
            // Zero or several blocks both reject, so only a straight single block is ever copied
            // into the caller.
            if (callee.BasicBlocks.Count != 1)
            {
                return null;
            }
            BasicBlock basicBlock = callee.BasicBlocks.First();
            CallInlineChecker callInlineChecker = new CallInlineChecker();
            // The checker receives the whole block before any output is produced, so a rejected
            // callee leaves no partial output behind.
            basicBlock.WriteTo(callInlineChecker);
            if (!callInlineChecker.CanInline)
            {
                return null;
            }
            BufferedExchanger bufferedExchanger = new BufferedExchanger();
            CallInliner callInliner = new CallInliner(bufferedExchanger, caller, callee, basicBlock);
            // Each action writes one part of the original call sequence into the inliner, in the
            // given order; that order is kept in the buffer.
            foreach (System.Action<IMC7plusExchange2> action in callToInline)
            {
                action(callInliner);
            }
            return bufferedExchanger;
        }

        /// <summary>
        /// Forwards into NullExchanger, so it only records whether the streamed block may be
        /// inlined and emits nothing.
        /// </summary>
        private sealed class CallInlineChecker : Forwarder
        {
            /// <summary>
            /// Starts true and can only be cleared: both direct-area handlers assign false and
            /// AddDirectNative combines with &amp;=, so one failing operand rejects the whole
            /// block.
            /// </summary>
            public bool CanInline { get; private set; } = true;

            public CallInlineChecker()
                : base(NullExchanger.Instance)
            {
            }

            public override void AddDirectArea(int uid, Area area, uint offset) => this.CanInline = false;

            public override void AddDirectDB(int uid, Area area, int dbNr, uint offset) => this.CanInline = false;

            /// <summary>
            /// A native in TempScope, LocalScope, ParameterScope or ArgumentScope keeps the flag;
            /// any other scope clears it.
            /// </summary>
            public override void AddDirectNative(int uid, Scope scope, Location location, uint nr) => this.CanInline &= scope == TempScope || scope == LocalScope || scope == ParameterScope || scope == ArgumentScope;
        }

        /// <summary>
        /// Forwards the caller's call sequence to the output, swapping the call instruction for the
        /// callee's rewritten body and argument slots for shared caller values.
        /// </summary>
        private sealed class CallInliner : Forwarder
        {
            [NotNull]
            private IMC7plusFunction Caller { get; }

            [NotNull]
            private IMC7plusFunction Callee { get; }

            /// <summary>
            /// Shared with BlockSlotToVirtualMapper; a key is a callee-side slot and its value is
            /// the caller value that replaces it.
            /// </summary>
            [NotNull]
            private IDictionary<NativeSlot, NativeSlot> NativesMap { get; } = new Dictionary<NativeSlot, NativeSlot>();

            [NotNull]
            private BasicBlock CodeToInline { get; }

            public CallInliner([NotNull] IMC7plusExchange2 output, [NotNull] IMC7plusFunction caller, [NotNull] IMC7plusFunction callee, [NotNull] BasicBlock codeToInline)
                : base(output)
            {
                this.Caller = caller;
                this.CodeToInline = codeToInline;
                this.Callee = callee;
            }

            public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
            {
                // At CallOperator or CallWithResultOperator, the callee body is emitted and
                // SkipOnce is called instead of forwarding this instruction.
                if (plusOperator == CallOperator || plusOperator == CallWithResultOperator)
                {
                    // The mapper gets the same NativesMap, so parameters already mapped from
                    // arguments are found there rather than created again.
                    BlockSlotToVirtualMapper blockSlotToVirtualMapper = new BlockSlotToVirtualMapper(this.Output, this.Caller, this.Callee, this.NativesMap);
                    this.CodeToInline.WriteTo(blockSlotToVirtualMapper);
                    this.SkipOnce();
                }
                else
                    base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
            }

            public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
            {
                switch (scope)
                {
                    case ArgumentScope:
                        // The key uses ParameterScope, not ArgumentScope, so it matches the
                        // callee's parameter with the same location and number. For example,
                        // argument 2 at some location and the callee's parameter 2 at that
                        // location both resolve to one caller value.
                        NativeSlot key = new NativeSlot(ParameterScope, location, nr);
                        NativeSlot nativeSlot;
                        if (!this.NativesMap.TryGetValue(key, out nativeSlot))
                        {
                            // A missing entry gets a new caller value typed from the location.
                            // Whichever side is seen first creates the value and the other side
                            // reuses it.
                            nativeSlot = this.Caller.CreateValue(location, NativeSlot.TypeFromLocation(location));
                            this.NativesMap.Add(key, nativeSlot);
                        }
                        base.AddDirectNative(uid, nativeSlot.Scope, nativeSlot.Location, nativeSlot.Number);
                        break;
                    default:
                        base.AddDirectNative(uid, scope, location, nr);
                        break;
                }
            }
        }

        /// <summary>
        /// Rewrites the callee's block for use inside the caller: it drops entry, parameter and
        /// result bracketing and return instructions, and moves callee-list indices and local slots
        /// into the caller.
        /// </summary>
        private sealed class BlockSlotToVirtualMapper : Forwarder
        {
            [NotNull]
            private IMC7plusFunction Caller { get; }

            [NotNull]
            private IMC7plusFunction Callee { get; }

            [NotNull]
            private IDictionary<NativeSlot, NativeSlot> NativesMap { get; }

            /// <summary>
            /// Null when no callee-list operand is pending. Otherwise it counts how many immediates
            /// still pass unchanged before the one holding a callee-list index.
            /// </summary>
            private int? OperandCalleeListIndex { get; set; }

            public BlockSlotToVirtualMapper([NotNull] IMC7plusExchange2 output, [NotNull] IMC7plusFunction caller, [NotNull] IMC7plusFunction callee, IDictionary<NativeSlot, NativeSlot> nativesMap)
                : base(output)
            {
                this.Caller = caller;
                this.Callee = callee;
                this.NativesMap = nativesMap;
            }

            public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
            {
                switch (plusOperator)
                {
                    // These operators carry the callee-list index in their first immediate, and
                    // LoadCalleeSecondOperandOperator carries it in the second.
                    case LoadCalleeOperator:
                    case PrepareCallOperator:
                    case CallCalleeOperator:
                        this.OperandCalleeListIndex = 0;
                        break;
                    case LoadCalleeSecondOperandOperator:
                        this.OperandCalleeListIndex = 1;
                        break;
                    // These instructions belong to the callee's own frame, so they are skipped and
                    // never reach the caller.
                    case BlockEntryOperator:
                    case BeginParametersOperator:
                    case EndParametersOperator:
                    case BeginResultsOperator:
                    case EndResultsOperator:
                    case ReturnOperator:
                        this.SkipOnce();
                        return;
                }
                base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
            }

            public override void AddImmediate(int uid, PlusType type, ulong constant)
            {
                if (this.OperandCalleeListIndex.HasValue)
                {
                    // Example: after LoadCalleeSecondOperandOperator with immediates 4 then 2, the
                    // 4 is forwarded and the count drops to 0. The 2 is then looked up in the
                    // callee's list, added to the caller's list, and replaced by that entry's
                    // index.
                    if (this.OperandCalleeListIndex > 0)
                    {
                        this.OperandCalleeListIndex = this.OperandCalleeListIndex - 1;
                        base.AddImmediate(uid, type, constant);
                    }
                    else
                    {
                        CalleeListEntry calleeListEntry = this.Callee.CalleeList.GetAt((uint)constant);
                        CalleeListEntry foreign = this.Caller.CalleeList.AddForeign(calleeListEntry);
                        base.AddImmediate(uid, type, foreign.Index);
                        // Clearing the pending state lets later immediates pass through unchanged.
                        this.OperandCalleeListIndex = null;
                    }
                }
                else
                    base.AddImmediate(uid, type, constant);
            }

            /// <summary>
            /// Temp, parameter and local slots get their own caller values through the shared map.
            /// ArgumentScope stays as it is, and any other scope throws BuilderException.
            /// </summary>
            public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
            {
                switch (scope)
                {
                    case TempScope:
                    case ParameterScope:
                    case LocalScope:
                        AddDirectNativeRemappedSlot();
                        break;
                    case ArgumentScope:
                        base.AddDirectNative(uid, scope, location, nr);
                        break;
                    default:
                        throw new BuilderException(string.Format("Unexpected direct native {0} while inlining call to {1} in {2}.", scope, this.Callee, this.Caller));
                }

                void AddDirectNativeRemappedSlot() {
                    NativeSlot mappedOperand = this.RemapSlot(scope, location, nr);
                    base.AddDirectNative(uid, mappedOperand.Scope, mappedOperand.Location, mappedOperand.Number);
                }
            }

            /// <summary>
            /// Only the pointer slot is remapped, looked up at PointerLocation; the offset is
            /// copied as given.
            /// </summary>
            public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
            {
                NativeSlot mappedPointer = this.RemapSlot(ptrScope, PointerLocation, ptrNr);
                base.AddIndirect(uid, typeSafeFlag, grantedFlag, mappedPointer.Scope, mappedPointer.Number, offset);
            }

            /// <summary>
            /// The pointer slot and the target slot are remapped independently, each through the
            /// shared map.
            /// </summary>
            public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
            {
                NativeSlot mappedPointer = this.RemapSlot(ptrScope, PointerLocation, ptrNr);
                NativeSlot mappedSlot = this.RemapSlot(slotScope, slotLocation, slotNr);
                base.AddIndirect(uid, typeSafeFlag, grantedFlag, mappedPointer.Scope, mappedPointer.Number, mappedSlot.Scope, mappedSlot.Location, mappedSlot.Number);
            }

            /// <summary>
            /// Looks up the slot or creates and records a caller value for it. Every later use of
            /// the same scope, location and number then yields the same caller value, provided
            /// NativeSlot equality compares those three fields.
            /// </summary>
            [NotNull]
            private NativeSlot RemapSlot(Scope scope, Location location, uint nr)
            {
                NativeSlot key = new NativeSlot(scope, location, nr);
                NativeSlot nativeSlot;
                if (!this.NativesMap.TryGetValue(key, out nativeSlot))
                {
                    nativeSlot = this.Caller.CreateValue(location, NativeSlot.TypeFromLocation(location));
                    this.NativesMap.Add(key, nativeSlot);
                }
                return nativeSlot;
            }
        }
    }
}
