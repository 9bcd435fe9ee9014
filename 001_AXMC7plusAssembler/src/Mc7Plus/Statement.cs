/*
 * Holds one parsed instruction: its operator, flags, condition and an ordered operand list that
 * callers fill through the exposed list.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Collections.Generic;
using System.Text;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class Statement : Syntax
    {
		public PlusOperator Operator { get; set; }
		public PlusFlag Flags { get; set; }
		public PlusCondition Condition { get; set; }
		public IList<Operand> Operands { get; } = new List<Operand>();

		public Statement(int line, int col) : base(line, col) {}

        /// <summary>
        /// Flags and condition are left out at their NONE/None defaults, so an operator with two
        /// operands renders as "&lt;operator&gt; &lt;op1&gt;, &lt;op2&gt;".
        /// </summary>
        public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(Operator).Append(" ");
			
			if (Flags != PlusFlag.NONE) {
				sb.Append(Flags).Append(", ");
			}
			
			if (Condition != PlusCondition.None) {
				sb.Append(Condition).Append(", ");
			}

			sb.Append(string.Join(", ", Operands));
			return sb.ToString();
		}
	}
}
