using System;
using System.Collections.Generic;
using System.Linq;
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Checks
{
    /// <summary>
    /// Maps an mc7plus operator to the allowed flags, conditions and operands.
    /// </summary>
    internal class StatementRule
    {
        /// <summary>
        /// Creates a new instance. Parameters and flags are allowed to be null.
        /// </summary>
        /// <param name="operation">The operation this rules applies for.</param>
        /// <param name="hasEllipseParameter">True, if the statement can have more operands than described at minimum.</param>
        /// <param name="parameters">The list of described statement parameters.</param>
        public StatementRule(PlusOperator operation, bool hasEllipseParameter, params DescribedParameter[] parameters)
            : this(
                operation, PlusFlag.NONE, hasEllipseParameter, parameters)
        {
        }

        /// <summary>
        /// Creates a new instance. Parameters and flags are allowed to be null.
        /// </summary>
        /// <param name="operation">The operation this rules applies for.</param>
        /// <param name="hasEllipseParameter">True, if the statement can have more operands than described at minimum.</param>
        /// <param name="conditionRule">A rule how conditions are interpreted, only relevant for Bool type inputs.</param>
        /// <param name="parameters">The list of described statement parameters.</param>
        public StatementRule(
            PlusOperator operation, bool hasEllipseParameter, [CanBeNull] string conditionRule,
            params DescribedParameter[] parameters) : this(operation, PlusFlag.NONE, hasEllipseParameter, conditionRule,
            parameters)
        {
        }

        /// <summary>
        /// Creates a new instance. Parameters and flags are allowed to be null.
        /// </summary>
        /// <param name="operation">The operation this rules applies for.</param>
        /// <param name="flags">The flags that are allowed for the mnemonic.</param>
        /// <param name="hasEllipsesParameter">True, if the statement can have more operands than described at minimum.</param>
        /// <param name="parameters">The list of described statement parameters.</param>
        public StatementRule(PlusOperator operation, PlusFlag flags, bool hasEllipsesParameter,
            params DescribedParameter[] parameters) : this(operation, flags, hasEllipsesParameter, null, parameters)
        {
        }

        /// <summary>
        /// The flags that are allowed for this statement.
        /// </summary>
        private PlusFlag AllowedFlags { get; }

        /// <summary>
        /// True, if the statement can have more operands than described at minimum.
        /// </summary>
        public bool HasEllipsesParameter { get; set; }

        /// <summary>
        /// The operation with which this rule is associated.
        /// </summary>
        public PlusOperator Operation { get; }

        /// <summary>
        /// The list of described statement parameters (maps operand numbers).
        /// </summary>
        public IDictionary<int, DescribedParameter> AllowedOperands { get; } =
            new Dictionary<int, DescribedParameter>();

        /// <summary>
        /// The conditions that are allowed.
        /// </summary>
        public IList<PlusCondition> Conditions { get; } = Array.Empty<PlusCondition>();

        /// <summary>
        /// The minimum amount of operands required. (inclusive) Optional operands don't count.
        /// </summary>
        public int MinOperandCount { get; set; }

        /// <summary>
        /// The maximum amount of operands permitted. (inclusive) Optional operands will count to the max count.
        /// </summary>
        public int MaxOperandCount { get; set; }

        /// <summary>
        /// Conditions accepted when the rule is built with the "rel" condition rule.
        /// </summary>
        private static PlusCondition[] RelConditions { get; } =
        {
            PlusCondition.EQ,
            PlusCondition.GT,
            PlusCondition.GE,
            PlusCondition.LT,
            PlusCondition.LE,
            PlusCondition.NE,
            PlusCondition.UO,
            PlusCondition.BO,
            PlusCondition.NU, PlusCondition.NOT_EQ, PlusCondition.NOT_NE, PlusCondition.NOT_GT, PlusCondition.NOT_LT,
            PlusCondition.NOT_GE, PlusCondition.NOT_LE, PlusCondition.NOT_UO, PlusCondition.NOT_NU
        };

        /// <summary>
        /// Conditions accepted when the rule is built with the "con" condition rule.
        /// </summary>
        private static PlusCondition[] CondConditions { get; } =
        {
            PlusCondition.SET,
            PlusCondition.NOT_SET,
            PlusCondition.EQ0,
            PlusCondition.NE0,
            PlusCondition.OS,
            PlusCondition.OV,
            PlusCondition.STA,
            PlusCondition.NOT_STA,
            PlusCondition.BA,
            PlusCondition.NOT_BA,
            PlusCondition.BAV,
            PlusCondition.NOT_BAV,
            PlusCondition.CC0,
            PlusCondition.CC1,
            PlusCondition.NOT_CC1,
            PlusCondition.NOT_CC0,
            PlusCondition.C0C1,
            PlusCondition.C0C2,
            PlusCondition.C0O,
            PlusCondition.C1C0,
            PlusCondition.C1O,
            PlusCondition.NOT_C2,
            PlusCondition.C2O,
            PlusCondition.RLO, PlusCondition.NOT_RLO, PlusCondition.BR, PlusCondition.NOT_BR, PlusCondition.NOT_OV,
            PlusCondition.NOT_OS, PlusCondition.A1, PlusCondition.A0, PlusCondition.NOT_OR, PlusCondition.NFL, PlusCondition.NOT_NFL
        };

        /// <summary>
        /// Creates a new instance. Parameters, conditions and flags are allowed to be null.
        /// </summary>
        /// <param name="operation">The operation this rules applies for.</param>
        /// <param name="flags">The flags that are allowed for the mnemonic</param>
        /// <param name="hasEllipsesParameter">True, if the statement can have more operands than described at minimum.</param>
        /// <param name="conditionRule">A rule how conditions are interpreted, only relevant for Bool type inputs.</param>
        /// <param name="parameters">The parameters descriptions.</param>
        public StatementRule(PlusOperator operation, PlusFlag flags, bool hasEllipsesParameter,
            [CanBeNull] string conditionRule,
            params DescribedParameter[] parameters)
        {
            // Operation and the ellipsis flag are set before the null check, so even a rule with
            // null parameters identifies its operator.
            Operation = operation;
            HasEllipsesParameter = hasEllipsesParameter;

            AllowedFlags = flags;

            // With null parameters the constructor stops here: no operands are added, both counts
            // stay 0, and Conditions stays empty.
            if (parameters == null)
            {
                return;
            }

            // Any condition rule other than "rel", "con" or null also leaves Conditions empty.
            switch (conditionRule)
            {
                case "rel":
                    Conditions = RelConditions;
                    break;
                case "con":
                    Conditions = CondConditions;
                    break;
                case null:
                    Conditions = Array.Empty<PlusCondition>();
                    break;
            }

            // Operands are numbered in array order, starting at 1.
            foreach (var p in parameters)
            {
                AddOperand(p);
            }
        }

        /// <summary>
        /// Adds one operand to the list of allowed operands with number counter.
        /// Increments the min and max operand count by one.
        /// </summary>
        /// <param name="operand">The operand to be added.</param>
        private void AddOperand(DescribedParameter operand)
        {
            // Every described operand is mandatory, so min and max rise together; only the
            // ellipsis flag lets a statement go beyond the max.
            MinOperandCount++;
            MaxOperandCount++;
            // Numbering is 1-based: the first operand gets 1, the third gets 3. Dictionary.Add
            // throws if the same number were ever added twice.
            operand.OperandNumber = MaxOperandCount;
            AllowedOperands.Add(operand.OperandNumber, operand);
        }

        /// <summary>
        /// Checks that the syntactic integrity of the statement.
        /// </summary>
        /// <param name="statement">The statement to check.</param>
        /// <param name="errorObject">The error handler to invoke in case of an integrity problem.</param>
        /// <returns>True, if the checks were successful, false otherwise.</returns>
        public bool CheckStatement(Statement statement, Errors errorObject)
        {
            // Prints a single number when the count is fixed, otherwise a range such as "2..4".
            void ReportParamMismatch()
            {
                var expected = MinOperandCount == MaxOperandCount
                    ? MinOperandCount.ToString()
                    : $"{MinOperandCount}..{MaxOperandCount}";
                errorObject.SemErr(statement.Line, statement.Col,
                    $"Too much or too few operands for mnemonic '{Operation}'. Expected {expected}.");
            }

            var isValid = true;
            // && binds tighter than ||: too many operands is an error only without the ellipsis
            // flag, while too few is always an error.
            if (statement.Operands.Count > MaxOperandCount && !HasEllipsesParameter ||
                statement.Operands.Count < MinOperandCount)
            {
                // The jump range and LOOP get their own branches, yet every branch reports the
                // same mismatch, so a count mismatch is always an error.
                if (Operation >= PlusOperator.JT && Operation <= PlusOperator.JZ && statement.Operands.Count != 1)
                {
                    ReportParamMismatch();

                    isValid = false;
                }
                else if (Operation == PlusOperator.LOOP && statement.Operands.Count != 0)
                {
                    ReportParamMismatch();

                    isValid = false;
                }
                else
                {
                    ReportParamMismatch();

                    isValid = false;
                }
            }

            // The & in &= does not short-circuit, so flags, condition and operands are all checked
            // and every error is reported even after a count mismatch.
            isValid &= CheckFlags(statement, errorObject);
            isValid &= CheckCondition(statement, errorObject);
            isValid &= CheckOperands(statement, errorObject);
            return isValid;
        }

        private bool CheckFlags(Statement statement, Errors errorObject)
        {
            bool CheckFlag(PlusFlag flag)
            {
                // A flag passes if the rule allows it or the statement does not set it.
                if (AllowedFlags.HasFlag(flag) || !statement.Flags.HasFlag(flag))
                {
                    return true;
                }
                errorObject.SemErr(statement.Line, statement.Col,
                    $"Invalid flag '{flag}' for mnemonic '{Operation}'.");
                return false;
            }
            // A statement without flags never fails this check, whatever the rule allows.
            if (statement.Flags == PlusFlag.NONE)
            {
                return true;
            }
            // Single & so every flag is checked and each disallowed flag gets its own error.
            return CheckFlag(PlusFlag.F_COND) & CheckFlag(PlusFlag.F_ENO) & CheckFlag(PlusFlag.F_NOT) &
                   CheckFlag(PlusFlag.F_NOINT) & CheckFlag(PlusFlag.F_WRITE) & CheckFlag(PlusFlag.F_STW);
        }

        private bool CheckCondition(Statement statement, Errors errorObject)
        {
            // Rules without conditions accept only the default condition; anything else is
            // reported as a relation.
            if (Conditions.Count == 0)
            {
                if (statement.Condition == default)
                {
                    return true;
                }
                else
                {
                    errorObject.SemErr(statement.Line, statement.Col, $"Mnemonic '{Operation}' cannot have a relation.");
                    return false;
                }
            }
            if (!Conditions.Contains(statement.Condition))
            {
                errorObject.SemErr(statement.Line, statement.Col,
                    $"Invalid relation '{statement.Condition}' for mnemonic '{Operation}'. " +
                    $"Allowed relations: {string.Join(", ", Conditions)}.");
                return false;
            }

            return true;
        }

        private bool CheckOperands(Statement statement, Errors errorObject)
        {
            var allIsValid = true;
            // Operand numbers start at 1, so 0 means no described operand has matched yet.
            var lastValidOperandNum = 0;

            foreach (var operand in statement.Operands)
            {
                DescribedParameter param;
                // Operands beyond the described ones reuse the rule of the last matched operand;
                // with an ellipsis and 2 described operands, operands 3, 4 and so on are checked
                // against operand 2's rule.
                if (AllowedOperands.TryGetValue(operand.Number, out param))
                {
                    lastValidOperandNum = operand.Number;
                }
                else
                {
                    AllowedOperands.TryGetValue(lastValidOperandNum, out param);
                }

                // Only possible when the very first operand has no rule; this stops checking the
                // remaining operands.
                if (param == null)
                {
                    errorObject.SemErr(
                        operand.Line, operand.Col,
                        $"Internal compiler error: No rule found for operand {operand}.");
                    return false;
                }

                allIsValid &= param.Matches(operand, statement, errorObject);

                // Only the first operand of a jump is type-checked.
                if (Operation >= PlusOperator.JT && Operation <= PlusOperator.JZ)
                {
                    break;
                }
            }

            return allIsValid;
        }
    }
}
