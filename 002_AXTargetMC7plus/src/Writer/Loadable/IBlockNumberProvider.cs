/*
 * Hands out block numbers per block type and linker symbol: it can allocate the next one, get an
 * existing one, or reserve a chosen number.
 */
using AX.Target.MC7plus.Builder;

namespace AX.Target.MC7plus.Writer.Loadable {
    internal interface IBlockNumberProvider {
        uint AllocateNextBlockNumber(BlockType blockType, in LinkerSymbol linkerSymbol);

        uint GetBlockNumber(BlockType blockType, in LinkerSymbol linkerSymbol);

        void Reserve(BlockType blockType, in LinkerSymbol linkerSymbol, uint number);
    }
}
