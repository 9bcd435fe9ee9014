/*
 * Matches native accesses at location L whose scope equals the scope given to the constructor. Any
 * other operand kind is rejected without reporting an error.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class PointerAddressingRule : IMatcher
    {
        private Scope Scope { get; }

        public PointerAddressingRule(Scope scope)
        {
            Scope = scope;
        }

        public bool Matches(Operand operand, Statement stmt, Errors errorObject)
        {
            if (operand is not NativeAccess na)
            {
                return false;
            }

            if (na.Location != Location.L)
            {
                return false;
            }

            return na.Scope == Scope;
        }
    }
}
