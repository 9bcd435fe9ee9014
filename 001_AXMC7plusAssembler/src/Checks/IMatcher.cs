/*
 * Contract for operand checks: decide whether an operand fits its statement, possibly reporting
 * errors.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;

namespace AX.MC7plus.Assembler.Checks
{
    internal interface IMatcher
    {
        bool Matches(Operand operand, Statement stmt, Errors errorObject);
    }
}
