/*
 * Takes the allowed type from another operand of the same statement: the one at position Index, if
 * it is a TypeOperand. StatementRuleCollection uses Index 0, the leading type operand. Otherwise
 * the allowed set is empty.
 */
using System.Collections.Generic;
using System.Linq;
using AX.MC7plus.Assembler.Mc7Plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks
{
    internal class TypeOperandRefRule : TypeCheckRule
    {
        private int Index { get; }

        public TypeOperandRefRule(string mode, int index) : base(mode)
        {
            Index = index;
        }

        public override IEnumerable<PlusType> GetAllowed(Statement stmt)
        {
            var access = stmt.Operands.ElementAtOrDefault(Index) as TypeOperand;
            if (access == null)
            {
                return Enumerable.Empty<PlusType>();
            }

            return Enumerable.Repeat(access.Type, 1);
        }
    }
}
