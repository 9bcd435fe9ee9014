/*
 * Matches indirect native accesses by combining nested matchers. The access must be indirect, and
 * its Granted flag must equal the configured one. At least one pointer rule must accept the access
 * itself, and at least one offset rule must accept the operand of its indirect offset.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using System.Linq;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class IndirectAddressingRule : IMatcher
    {
        private IMatcher[] PointerRules { get; }
        
        private IMatcher[] OffsetRules { get; }
        
        private bool Grantable { get; }

        public IndirectAddressingRule(bool grantable, IMatcher[] pointerRules, IMatcher[] offsetRules)
        {
            Grantable = grantable;
            PointerRules = pointerRules;
            OffsetRules = offsetRules;
        }

        public bool Matches(Operand operand, Statement stmt, Errors errorObject)
        {
            if (operand is not NativeAccess na || !na.IsIndirectAccess)
            {
                return false;
            }

            if (na.Granted != Grantable)
            {
                return false;
            }

            // Pointer rules receive the whole access, not a part of it. An empty rule array makes
            // Any false, so nothing matches.
            if(!PointerRules.Any(rule => rule.Matches(na, stmt, errorObject)))
            {
                return false;
            }

            // Offset rules run only after a pointer rule has passed, and Any stops at the first
            // match. Rules before that first match may still have written errors to errorObject.
            if (!OffsetRules.Any(rule => rule.Matches(na.IndirectOffset.Operand, stmt, errorObject)))
            {
                return false;
            }

            return true;
        }
    }
}
