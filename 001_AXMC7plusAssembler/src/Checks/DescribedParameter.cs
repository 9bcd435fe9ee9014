/*
 * Describes one named parameter of a mnemonic and tests an operand against its matchers, all of
 * which must accept the operand.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks
{
    internal class DescribedParameter
    {
        private readonly IMatcher[] rules;

        public int OperandNumber { get; set; }

        public bool IsEllipses { get; }

        public string Name { get; }


        public DescribedParameter(string name, bool isMultiple = false, params IMatcher[] rules)
        {
            IsEllipses = isMultiple;
            Name = name;
            if (rules != null)
            {
                this.rules = rules;
            }
        }

        /// <summary>
        /// Returns false when no matcher array is held and true for an empty one; otherwise it
        /// stops at the first matcher that rejects, so later matchers neither run nor report
        /// errors.
        /// </summary>
        public bool Matches(Operand operand, Statement statement, Errors errorObject)
        {
            if (rules == null)
            {
                return false;
            }
            foreach (IMatcher current in rules)
            {
                if (!current.Matches(operand, statement, errorObject))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
