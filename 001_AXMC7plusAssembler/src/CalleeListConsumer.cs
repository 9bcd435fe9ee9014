/*
 * Declares a callback that receives one callee entry: index, symbol, block type, optional number,
 * signature.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler
{
    public delegate void CalleeListConsumer(uint index, string symbol, PlusType blockType, ushort? blockNumber, byte[] signature);
}
