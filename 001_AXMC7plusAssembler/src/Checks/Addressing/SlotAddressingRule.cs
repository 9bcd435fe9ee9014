/*
 * Matches native accesses whose scope equals the configured scope and whose location is one of the
 * configured locations.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Linq;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class SlotAddressingRule : IMatcher
    {
        private Scope Scope { get;  }
        private Location[] Locations { get; }

        /// <summary>
        /// With no locations given, Matches returns false for every operand.
        /// </summary>
        public SlotAddressingRule(Scope scope, params Location[] locations)
        {
            Scope = scope;
            Locations = locations;
        }

        public bool Matches(Operand operand, Statement stmt, Errors errorObject)
        {
            if (operand is not NativeAccess na)
            {
                return false;
            }

            if (Scope != na.Scope)
            {
                return false;
            }

            return Locations.Contains(na.Location);
        }
    }
}
