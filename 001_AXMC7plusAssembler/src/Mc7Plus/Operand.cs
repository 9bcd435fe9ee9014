/*
 * Serves as the base for every operand kind; Number is the operand position that error messages
 * print as #Number.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal abstract class Operand : Syntax
	{
		public abstract override string ToString();
		public int Number { get; }

		protected Operand(int line, int col, int number) : base(line, col)
		{
			Number = number;
		}
	}
}
