/*
 * Holds an operand that addresses a numbered data block at a byte.bit offset; DB number 5 at
 * offset 2.0 renders as "DB5 <area> [2.0]". ParameterRule accepts any DBAccess for CALL.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class DBAccess : Operand
	{
		public DBAccess(int line, int col, int operandNumber, PlusArea dbArea, uint dbNumber, Offset offset) : base(line, col, operandNumber)
		{
			DBArea = dbArea;
			DBNumber = dbNumber;
			Offset = offset;
		}

		public PlusArea DBArea { get; }
		public uint DBNumber { get; }
		public Offset Offset { get; }
		public override string ToString() {
			return string.Format("DB{0} {1} [{2}]", DBNumber, DBArea, Offset);
		}
	}
}
