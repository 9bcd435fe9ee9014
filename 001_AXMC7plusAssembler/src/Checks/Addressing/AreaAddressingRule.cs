/*
 * Matches operands whose memory area is in a configured set, taking the area from DB, memory or
 * periphery accesses.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using System;
using System.Linq;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class AreaAddressingRule : IMatcher
    {
        private PlusArea[] Areas { get; }

        /// <summary>
        /// With no areas given, Matches returns false for every operand.
        /// </summary>
        public AreaAddressingRule(params PlusArea[] areas)
        {
            Areas = areas;
        }

        public bool Matches(Operand operand, Statement statement, Errors errorObject)
        {
            // Any other operand kind maps to PlusArea.NONE, so it matches only when NONE is among
            // the configured areas.
            var area = operand switch
            {
                DBAccess dbAccess => dbAccess.DBArea,
                MemoryAccess memoryAccess => memoryAccess.MemoryArea,
                PeripheryAccess periphAccess => periphAccess.PIPArea,
                _ => PlusArea.NONE
            };

            return Areas.Contains(area);
        }
    }
}
