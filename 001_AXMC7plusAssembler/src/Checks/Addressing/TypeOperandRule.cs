/*
 * Accepts only type operands whose type is in the allowed list. Every rejection reports a semantic
 * error at the operand's line and column.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Linq;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class TypeOperandRule : IMatcher
    {
        public string Mode { get; }
        public PlusType[] AllowedTypes { get; }

        public TypeOperandRule(string mode, params PlusType[] types)
        {
            Mode = mode;
            AllowedTypes = types;
        }

        public bool Matches(Operand operand, Statement stmt, Errors errorObject)
        {
            // Unlike the other addressing rules, a mismatch here always reports an error, even
            // when the caller goes on to try further matchers.
            if (operand is not TypeOperand typeoperand)
            {
                errorObject.SemErr(operand.Line, operand.Col, $"Invalid operand at position #{operand.Number} '{operand}'. Expected type.");
                return false;
            }

            if (!AllowedTypes.Contains(typeoperand.Type))
            {
                // The allowed types are joined with ", ", so with BYTE and WORD allowed the
                // message reads "Expected type to be one of 'BYTE, WORD'".
                errorObject.SemErr(operand.Line, operand.Col, $"Invalid type at operand #{operand.Number} '{operand}'. " +
                                                                         $"Expected type to be one of '{string.Join(", ", AllowedTypes)}'.");
                return false;
            }

            return true;
        }
    }
}
