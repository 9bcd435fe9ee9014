/*
 * Narrows the referenced type through a lookup table. When the operand at Index names exactly one
 * type, the allowed set is that type's entry in Map; otherwise it is empty. A type with no key in
 * Map makes Map[type] throw KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;
using AX.MC7plus.Assembler.Mc7Plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks
{
    internal class TypeOperandMappedRefRule : TypeOperandRefRule
    {
        private Dictionary<PlusType, PlusType> Map { get; }

        public TypeOperandMappedRefRule(string mode, int index, Dictionary<PlusType, PlusType> map) : base(mode,
            index)
        {
            Map = map;
        }

        public override IEnumerable<PlusType> GetAllowed(Statement stmt)
        {
            var allowed = base.GetAllowed(stmt);
            if (allowed.Count() != 1)
            {
                return Enumerable.Empty<PlusType>();
            }

            var type = allowed.First();
            return Enumerable.Repeat(Map[type], 1);
        }
    }
}
