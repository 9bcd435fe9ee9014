/*
 * Holds the index of an indirect access as either a variable native access or an immediate
 * constant. Each factory sets one of the two, and Operand returns whichever is set.
 */
namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class IndirectOffset
	{
		public NativeAccess Variable { get; private set; }
		public ImmediateOperand Const { get; private set; }
		public bool IsVariable => Variable != null;
		public bool IsConstant => Const != null;

		public Operand Operand => IsConstant ? Const : Variable;

		private IndirectOffset() {

		}

		public static IndirectOffset NewVariable(NativeAccess access) {
			return new IndirectOffset { Variable = access };
		}

		public static IndirectOffset NewConst(ImmediateOperand offset) {
			return new IndirectOffset { Const = offset };
		}

		public override string ToString() {
			return IsVariable ? Variable.ToString() : Const.ToString();
		}
	}
}
