/*
 * Supplies a type check rule whose allowed operand types are fixed at construction, and GetAllowed
 * ignores the statement and returns that same array.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Collections.Generic;

namespace AX.MC7plus.Assembler.Checks
{
	internal class AllowedTypesRule : TypeCheckRule
	{
		private PlusType[] Allowed { get; }

		public AllowedTypesRule(string mode, params PlusType[] types) : base(mode)
		{
			Allowed = types;
		}

		public override IEnumerable<PlusType> GetAllowed(Statement stmt) {
			return Allowed;
		}
	}
}
