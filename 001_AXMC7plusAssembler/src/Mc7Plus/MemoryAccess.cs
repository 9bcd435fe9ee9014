/*
 * Holds an operand that addresses a memory area at a byte.bit offset, without a block number;
 * offset 4.1 renders as "<area>[4.1]".
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class MemoryAccess : Operand
	{
		public MemoryAccess(int line, int col, int operandNumber, PlusArea memoryArea, Offset offset) : base(line, col, operandNumber)
		{
			MemoryArea = memoryArea;
			Offset = offset;
		}

		public PlusArea MemoryArea { get; }
		public Offset Offset { get; }

		public override string ToString() {
			return string.Format("{0}[{1}]", MemoryArea, Offset);
		}
	}
}
