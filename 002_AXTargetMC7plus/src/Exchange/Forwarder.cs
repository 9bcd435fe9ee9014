/*
 * Base class for pass-through exchangers: each call goes unchanged to the wrapped output, and
 * subclasses override the calls they want to watch or alter, then call the base. It keeps two
 * pieces of per-instruction state: a running operand count and a flag that drops the current
 * instruction's operand calls. BeginInstruction resets both. SkipOnce therefore only takes effect
 * when called after the instruction has begun, or from a BeginInstruction override that does not
 * call the base. Disposing a forwarder disposes its output when that output is disposable, so a
 * chain of forwarders is disposed from its outer end.
 */
using System;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class Forwarder : IMC7plusExchange2, IDisposable
    {
        /// <summary>
        /// Next exchanger in the chain. The constructor guarantees it is never null.
        /// </summary>
        [NotNull]
        protected readonly IMC7plusExchange2 Output;

        private bool SkipInstruction { get; set; }
        /// <summary>
        /// Operand calls seen since the last BeginInstruction that reached this class, including
        /// skipped ones. An override that reads it before calling the base sees the zero-based
        /// index of the current operand.
        /// </summary>
        protected int CurrentOperandIndex { get; set; }

        /// <summary>
        /// Drops only the operand calls of the current instruction. The flag is cleared by the next
        /// call to BeginInstruction here.
        /// </summary>
        public void SkipOnce()
        {
            SkipInstruction = true;
        }

        public Forwarder([NotNull] IMC7plusExchange2 output)
        {
            Output = output ?? throw new ArgumentNullException(nameof(output));
        }

        /// <summary>
        /// Starts a new instruction: the operand count and skip flag are reset before the begin
        /// call is forwarded.
        /// </summary>
        public virtual void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            CurrentOperandIndex = 0;
            SkipInstruction = false;
            Output.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }

        public virtual void AddType(PlusType type)
        {
            // Each operand call is counted first. It is then forwarded only if the current
            // instruction is not being skipped.
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddType(type);
            }
        }

        public virtual void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddDirectNative(uid, scope, location, nr);
            }
        }

        public virtual void AddDirectArea(int uid, Area area, uint offset)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddDirectArea(uid, area, offset);
            }
        }

        public virtual void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddDirectDB(uid, area, dbNr, offset);
            }
        }

        public virtual void AddImmediate(int uid, PlusType type, ulong constant)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddImmediate(uid, type, constant);
            }
        }

        public virtual void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddImmediateLong(uid, type, bytes);
            }
        }

        public virtual void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
            }
        }

        public virtual void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            CurrentOperandIndex++;
            if (!SkipInstruction)
            {
                Output.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
            }
        }

        /// <summary>
        /// Releases only the wrapped output, and only if it implements IDisposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                (Output as IDisposable)?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
