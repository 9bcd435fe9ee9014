using System.Collections.Generic;
using static AX.MC7plus.Assembler.Mc7Plus.PlusFlag;
using static Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType;
using static Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator;

namespace AX.MC7plus.Assembler.Checks
{
    /// <summary>
    /// A singleton container for all known statement rules.
    /// </summary>
    internal class StatementRuleCollection
    {
        /// <summary>
        /// Single shared instance; the rule table itself is static.
        /// </summary>
        public static StatementRuleCollection Instance { get; } = new StatementRuleCollection();

        private static Dictionary<Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator, StatementRule>
            s_StatementRules =
                new Dictionary<Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator, StatementRule>
                {
                };

        public StatementRule GetRule(Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator operation)
        {
            // Returns null for operators without a rule, so callers must handle a missing rule.
            s_StatementRules.TryGetValue(operation, out var rule);
            return rule;
        }
    }
}
