// Stands in for the instruction exchange interface of the outside MC7plus code generator's types
// (namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus), which cannot be had here.

using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus
{
    /// <summary>
    /// Receives a stream of instructions: each BeginInstruction is followed by the calls for its operands.
    /// </summary>
    public interface IMC7plusExchange2
    {
        void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag);

        void AddType(PlusType type);

        void AddDirectNative(int uid, Scope scope, Location location, uint nr);

        /// <summary>Offset in bits.</summary>
        void AddDirectArea(int uid, Area area, uint offset);

        /// <summary>Offset in bits.</summary>
        void AddDirectDB(int uid, Area area, int dbNr, uint offset);

        void AddImmediate(int uid, PlusType type, ulong constant);

        void AddImmediateLong(int uid, PlusType type, byte[] bytes);

        void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset);

        void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr);
    }
}
