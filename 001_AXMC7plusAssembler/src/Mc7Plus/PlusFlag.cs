using System;

namespace AX.MC7plus.Assembler.Mc7Plus
{
    /// <summary>
    /// Bit values, so flags combine with bitwise OR, e.g. F_NOT | F_ENO is 5.
    /// </summary>
    [Flags]
    internal enum PlusFlag
    {
        NONE = 0,
        F_NOT = 1,      // NOT
        F_COND = 2,     // CC
        F_ENO = 4,      // ENO
        F_WRITE = 8,    // WRITE
        F_NOINT = 16,   // NOINT
        F_STW = 32,     // STW
    }
}
