/*
 * Tracks TCS_ARRAYS instructions in the exchange stream, records their operands as debug-info data
 * addresses and forwards each call to the wrapped output. BeginInstruction sets or clears a shared
 * state made of a flag, a uid and a SAC. TCS_ARRAYS opens that state, TCS_ARRAYS_END emits a TIS
 * hint and resolves a code address, and any other operator closes it. While the state is open,
 * operand calls resolve a data address against the stored uid and SAC, or throw BuilderException
 * for operand kinds that have no such form. The state is changed before forwarding, so the
 * operands that follow see it.
 */
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Code.Access;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus.IndependentFragments;

#pragma warning disable CA1062 // Null-assignment of arguments is checked by CodeGenPlus.

namespace AX.Target.MC7plus.Exchange
{
    /// <summary>
    /// Interceptor to react on WRTE and STW operators, which comes with a following Hint for the TIS.
    /// </summary>
    internal class TISHintCollector : Forwarder
    {
        /// <summary>
        /// Used both to flush pending output and to read the current SAC.
        /// </summary>
        [NotNull]
        private IMC7plusBinaryWriter SacProvider { get; }

        /// <summary>
        /// Receives the TIS hint emitted at TCS_ARRAYS_END.
        /// </summary>
        [NotNull]
        private IExchanger IndependentFragmentsExchanger { get; }

        /// <summary>
        /// True from a TCS_ARRAYS instruction until the next instruction begins; only then do
        /// operand calls feed the debug info.
        /// </summary>
        private bool WithinTcsInstruction { get; set; }

        /// <summary>
        /// Set to -1 whenever no TCS_ARRAYS instruction is open.
        /// </summary>
        private int UidOfTcsInstruction { get; set; }

        /// <summary>
        /// Read after the flush at TCS_ARRAYS; every data address resolved for its operands uses
        /// this value, not the SAC at the time of the operand.
        /// </summary>
        private uint SacOfTcsInstruction { get; set; }

        [NotNull]
        private ICodeBodyDIBuilder CodeBodyDebugInfo { get; }

        public TISHintCollector(
            [NotNull] IMC7plusExchange2 output,
            [NotNull] IMC7plusBinaryWriter sacProvider,
            [NotNull] IExchanger independentFragmentsExchanger,
            [NotNull] ICodeBodyDIBuilder codeBodyDebugInfo)
            : base(output)
        {
            this.SacProvider = sacProvider;
            this.IndependentFragmentsExchanger = independentFragmentsExchanger;
            this.CodeBodyDebugInfo = codeBodyDebugInfo;
        }

        public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            switch (plusOperator)
            {
                case PlusOperator.TCS_ARRAYS:
                    // There must not be an branch target hint between the preceding WRTE/STW operator and the TCS_ARRAYS operator (will be checked internally by the TIS).
                    this.SacProvider.Flush();
                    // Operands arrive through separate calls, so the uid and SAC are stored to tie
                    // them back to this instruction.
                    this.WithinTcsInstruction = true;
                    this.UidOfTcsInstruction = uid;
                    this.SacOfTcsInstruction = this.SacProvider.GetCurrentSAC();
                    break;
                case PlusOperator.TCS_ARRAYS_END:
                    // There must not be an branch target hint between the preceding WRTE/STW operator and the TCS_ARRAYS_END operator (will be checked by the compiler).
                    this.SacProvider.Flush();
                    // Read after Flush; the hint and the code address of this uid both use this
                    // one value.
                    var sac = this.SacProvider.GetCurrentSAC();
                    this.IndependentFragmentsExchanger.TISHint(
                        wrteHintType: sac,
                        branchTarget: true,
                        branchDest: false);
                    this.CodeBodyDebugInfo.ResolveCodeAddress(uid, sac);
                    // The state is cleared here, so operands of TCS_ARRAYS_END itself are not
                    // resolved as data addresses.
                    this.WithinTcsInstruction = false;
                    this.UidOfTcsInstruction = -1;
                    this.SacOfTcsInstruction = 0;
                    break;
                default:
                    // Any other operator ends the collection, so only the operands of the
                    // TCS_ARRAYS instruction itself are resolved.
                    this.WithinTcsInstruction = false;
                    this.UidOfTcsInstruction = -1;
                    this.SacOfTcsInstruction = 0;
                    break;
            }

            // Forwarded only after the flushes and the state change.
            base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }

        public override void AddDirectArea(int uid, Area area, uint offset)
        {
            if (this.WithinTcsInstruction)
            {
                this.CodeBodyDebugInfo.ResolveDataAddress(this.UidOfTcsInstruction, this.SacOfTcsInstruction, area, offset);
            }
            base.AddDirectArea(uid, area, offset);
        }

        /// <inheritdoc />
        public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            if (this.WithinTcsInstruction)
            {
                this.CodeBodyDebugInfo.ResolveDataAddress(this.UidOfTcsInstruction, this.SacOfTcsInstruction, scope, location, nr);
            }
            base.AddDirectNative(uid, scope, location, nr);
        }

        /// <inheritdoc />
        public override void AddImmediate(int uid, PlusType type, ulong constant)
        {
            if (this.WithinTcsInstruction)
            {
                this.CodeBodyDebugInfo.ResolveDataAddress(this.UidOfTcsInstruction, this.SacOfTcsInstruction, constant);
            }
            base.AddImmediate(uid, type, constant);
        }

        /// <inheritdoc />
        public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            if (this.WithinTcsInstruction)
            {
                this.CodeBodyDebugInfo.ResolveDataAddress(this.UidOfTcsInstruction, this.SacOfTcsInstruction, ptrScope, ptrNr, offset);
            }
            base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
        }

        public override void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            if (this.WithinTcsInstruction)
            {
                // Inside TCS_ARRAYS, this operand kind and the two below have no data-address form
                // here and stop the build; outside it they pass through unchanged.
                throw new BuilderException("Operand DirectDB is not supported.");
            }
            base.AddDirectDB(uid, area, dbNr, offset);
        }

        public override void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            if (this.WithinTcsInstruction)
            {
                throw new BuilderException("Operand ImmediateLong is not supported.");
            }
            base.AddImmediateLong(uid, type, bytes);
        }

        /// <inheritdoc />
        public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            if (this.WithinTcsInstruction)
            {
                throw new BuilderException("Operand Indirect access with variables offset is not supported.");
            }
            base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
        }
    }
}
