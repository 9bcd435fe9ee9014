/*
 * Matches any immediate operand. For CALL and CALL_SFB it also checks the statement's first
 * operand: when operand #3 is an FB, FC or SFB block immediate, operand #1, if it is a type, must
 * be BYTE or WORD. Otherwise it reports a semantic error without rejecting the match.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;

namespace AX.MC7plus.Assembler.Checks.Addressing
{
    internal class ImmediateAddressingRule : IMatcher
    {
        public bool Matches(Operand operand, Statement stmt, Errors errorObject)
        {
            // Result should be of type ImmediateOperand
            if (operand is not ImmediateOperand imm)
            {
                return false;
            }

            if(stmt.Operator == PlusOperator.CALL || stmt.Operator == PlusOperator.CALL_SFB)
            { 
                // Number is compared to 3, so operand numbers appear to be 1-based here, matching
                // the "#1" and "#3" wording of the error message.
                if(operand.Number == 3 &&
                  (imm.Type == PlusType.BLOCK_FB || imm.Type == PlusType.BLOCK_FC || imm.Type == PlusType.BLOCK_SFB)
                  )
                {
                    // This needs the statement to have at least one operand. When the first
                    // operand is not a TypeOperand, no error is reported.
                    if(stmt.Operands[0] is TypeOperand typeOperand && typeOperand.Type != PlusType.BYTE && typeOperand.Type != PlusType.WORD)
                    {
                        errorObject.SemErr(typeOperand.Line, typeOperand.Col, $"Expected operand #1 type to be BYTE or WORD for mnemonic {stmt.Operator} if operand #3 is '{imm.Type}' immediate.");
                    }
                }
            }

            // HasExpectedImmediateType returns true, so CheckOperand returns true for every
            // immediate. The result therefore depends only on the operand being an
            // ImmediateOperand.
            return CheckOperand(imm, stmt.Operator, errorObject);
        }

        private bool CheckOperand(ImmediateOperand imm, PlusOperator plusOperator, Errors errorObject)
        {
            if (!HasExpectedImmediateType(imm))
            {
                return false;
            }

            return true;
        }

        private bool HasExpectedImmediateType(ImmediateOperand imm)
        {
            return true;
        }
    }
}
