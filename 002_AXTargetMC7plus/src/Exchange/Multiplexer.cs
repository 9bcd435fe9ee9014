/*
 * Sends each exchange call to two outputs, so one instruction stream can feed two consumers at
 * once. Every call goes to Output1 first and then to Output2 with the same arguments. If the call
 * on Output1 throws, Output2 does not receive it. Disposal is passed on to each output that is
 * disposable.
 */
using System;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal sealed class Multiplexer : IMC7plusExchange2, IDisposable
    {
        private IMC7plusExchange2 Output1 { get; }

        private IMC7plusExchange2 Output2 { get; }

        /// <summary>
        /// Both outputs must be non-null. The check happens here so the forwarding methods below
        /// need none.
        /// </summary>
        public Multiplexer(IMC7plusExchange2 output1, IMC7plusExchange2 output2)
        {
            Output1 = output1 ?? throw new ArgumentNullException(nameof(output1));
            Output2 = output2 ?? throw new ArgumentNullException(nameof(output2));
        }

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            Output1.AddDirectNative(uid, scope, location, nr);
            Output2.AddDirectNative(uid, scope, location, nr);
        }

        public void AddDirectArea(int uid, Area area, uint offset)
        {
            Output1.AddDirectArea(uid, area, offset);
            Output2.AddDirectArea(uid, area, offset);
        }

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            Output1.AddDirectDB(uid, area, dbNr, offset);
            Output2.AddDirectDB(uid, area, dbNr, offset);
        }

        public void AddImmediate(int uid, PlusType type, ulong constant)
        {
            Output1.AddImmediate(uid, type, constant);
            Output2.AddImmediate(uid, type, constant);
        }

        /// <summary>
        /// Both outputs receive the same array, so a change made by Output1 would be seen by
        /// Output2.
        /// </summary>
        public void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            Output1.AddImmediateLong(uid, type, bytes);
            Output2.AddImmediateLong(uid, type, bytes);
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            Output1.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
            Output2.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            Output1.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
            Output2.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
        }

        public void AddType(PlusType type)
        {
            Output1.AddType(type);
            Output2.AddType(type);
        }

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            Output1.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
            Output2.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }

        /// <summary>
        /// Disposes Output1, then Output2. If Output1's Dispose throws, Output2 is not disposed.
        /// </summary>
        public void Dispose()
        {
            (Output1 as IDisposable)?.Dispose();
            (Output2 as IDisposable)?.Dispose();
        }
    }
}
