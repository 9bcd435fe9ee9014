/*
 * Implements IMC7plusExchange2 with methods that all do nothing. It can therefore serve as the
 * output of a forwarder whose instructions and operands should be dropped. The private constructor
 * makes Instance the only object, and sharing it holds no risk of interference because it keeps no
 * state.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    /// <summary>
    /// Dummy exchanger.
    /// </summary>
    internal class NullExchanger : IMC7plusExchange2
    {
        /// <summary>
        /// Gets the implementation.
        /// </summary>
        public static IMC7plusExchange2 Instance { get; } = new NullExchanger();

        /// <summary>
        /// Initializes a new instance of the <see cref="NullExchanger"/> class, used only for singleton.
        /// </summary>
        private NullExchanger() { }

        #region IMC7plusExchange2 members

        /// <summary>
        /// Each call is accepted and ignored, with no check of its arguments.
        /// </summary>
        public void BeginInstruction(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator plusOperator, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag) { }
        public void AddType(Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType type) { }
        public void AddDirectNative(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope scope, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location location, uint nr) { }
        public void AddDirectArea(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Area area, uint offset) { }
        public void AddDirectDB(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Area area, int dbNr, uint offset) { }
        public void AddImmediate(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType type, ulong constant) { }
        /// <summary>
        /// The byte array is neither read nor kept.
        /// </summary>
        public void AddImmediateLong(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType type, byte[] bytes) { }
        /// <summary>
        /// Both indirect overloads are ignored, whether the offset is a constant or is held in a
        /// slot.
        /// </summary>
        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope ptrScope, uint ptrNr, uint offset) { }
        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope ptrScope, uint ptrNr, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope slotScope, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location slotLocation, uint slotNr) { }

        #endregion
    }
}
