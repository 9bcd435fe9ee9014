/*
 * Holds an operand that names a type and renders as that type's name alone.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class TypeOperand : Operand
	{
		public TypeOperand(int line, int col, int operandNumber, PlusType type) : base(line, col, operandNumber) {
			Type = type;
		}

		public PlusType Type { get; }
		public override string ToString() {
			return Type.ToString();
		}
	}
}
