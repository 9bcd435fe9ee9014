/*
 * Holds an operand that addresses a numbered periphery area at a byte.bit offset. It has the same
 * fields as DBAccess, but its rendering places the number directly after the area.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
    internal class PeripheryAccess : Operand
    {
        public PeripheryAccess(int line, int col, int operandNumber, PlusArea pipArea, uint pipNumber, Offset offset) : base(line, col, operandNumber)
        {
            PIPArea = pipArea;
            PIPNumber = pipNumber;
            Offset = offset;
        }

        public PlusArea PIPArea { get; }
        public uint PIPNumber { get; }
        public Offset Offset { get; }

        public override string ToString()
        {
            // Renders as "<area><number>[byte.bit]", e.g. "PIPI4[0.0]".
            return string.Format("{0}{1}[{2}]", PIPArea, PIPNumber, Offset);
        }
    }
}
