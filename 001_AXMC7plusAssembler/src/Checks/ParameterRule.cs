/*
 * Accepts an operand when any addressing-mode matcher does, or else through an exception that
 * applies only to CALL, and otherwise reports an unsupported-operand error.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks
{
	internal class ParameterRule : IMatcher
	{
		private IMatcher[] AllowedAddressingModes { get; }

		public ParameterRule(params IMatcher[] rules)
		{
			AllowedAddressingModes = rules;
		}

		public bool Matches(Operand operand, Statement stmt, Errors errorObject)
		{
			// The first accepting mode ends the search, so later modes neither run nor report
			// errors.
			foreach (var mode in AllowedAddressingModes) 
			if (mode.Matches(operand, stmt, errorObject)) 
			{ 
				return true; 
			}

			// special exception rule for CALL
			// => allows DB accesses and direct block-level native accesses
			//    without further addressing restrictions.
			if (stmt.Operator == PlusOperator.CALL)
			{
				if (operand is DBAccess)
				{
					return true;
				}

				// Only direct natives qualify, so a BLOCK native that carries an IndirectOffset
				// still falls through to the error.
				if (operand is NativeAccess sym && sym.Location == Location.BLOCK && !sym.IsIndirectAccess)
				{
					return true;
				}
			}
		

			errorObject.SemErr(operand.Line, operand.Col,
				$"Unsupported operand #{operand.Number} '{operand}' for mnemonic {stmt.Operator}.");
			return false;
		}
	}
}
