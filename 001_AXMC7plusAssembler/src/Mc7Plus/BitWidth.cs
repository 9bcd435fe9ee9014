/*
 * Maps each listed type to its width in bits, which ImmediateShortOperand.BitSize reads; WORD
 * gives 16 and LWORD gives 64.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Collections.Generic;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal static class BitWidth
    {
		/// <summary>
		/// BitSize uses TryGetValue, so a type missing from this table reads as 0, the same as the
		/// listed entries whose width is 0, and callers cannot tell the two cases apart. Keys must
		/// be distinct, because the initializer calls Add and a duplicate key throws when the class
		/// is first used. Adding a type here changes BitSize for immediates of that type.
		/// </summary>
		public static Dictionary<PlusType, uint> WidthOfType { get; } = new Dictionary<PlusType, uint>() {
			{ PlusType.BOOL, 0 },
			{ PlusType.BOOL_BLOCK, 0 },
			{ PlusType.BYTE_, 1 },
			{ PlusType.BYTE, 8 },
			{ PlusType.CHAR, 8 },
			{ PlusType.CHAR_, 8 },
			{ PlusType.CHARS, 16 },
			{ PlusType.WORD, 16 },
			{ PlusType.DWORD, 32 },
			{ PlusType.LWORD, 64 },
			{ PlusType.USINT, 8 },
			{ PlusType.UINT, 16 },
			{ PlusType.UDINT, 32 },
			{ PlusType.ULINT, 64 },
			{ PlusType.SINT, 8 },
			{ PlusType.INT, 16 },
			{ PlusType.DINT, 32 },
			{ PlusType.LINT, 64 },
			{ PlusType.SINT_, 8 },
			{ PlusType.INT_, 16 },
			{ PlusType.DINT_, 32 },
			{ PlusType.LINT_, 64 },
			{ PlusType.BCD8, 8 },
			{ PlusType.BCD16, 16 },
			{ PlusType.BCD32, 32 },
			{ PlusType.BCD64, 64 },
			{ PlusType.REAL, 32 },
			{ PlusType.LREAL, 64 },
			{ PlusType.TIME_OF_DAY, 32 },
			{ PlusType.D_TOD, 32 },
			{ PlusType.DT, 64 },
			{ PlusType.DATE_AND_TIME, 64 },
			{ PlusType.TIME, 32 },
			{ PlusType.S5TIME, 16 },
			{ PlusType.LTIME, 64 },
			{ PlusType.LTOD, 64 },
			{ PlusType.DATE, 16 },
			{ PlusType.TOD, 32 },
			{ PlusType.LDT, 64 },
			{ PlusType.DTL, 64 },
			{ PlusType.COUNTER_BLOCK, 16 },
			{ PlusType.COUNTER, 16 },
			{ PlusType.TIMER_BLOCK, 16 },
			{ PlusType.TIMER, 16 },
			{ PlusType.ANY, 16 },
			{ PlusType.POINTER, 16 },
			// block numbers of CALL immediates, as ushort in the callee list
			{ PlusType.BLOCK_FB, 16 },
			{ PlusType.BLOCK_FC, 16 },
			{ PlusType.BLOCK_SFB, 16 },
			{ PlusType.QUOTED_NOT_AVAILABLE, 0 },
			{ PlusType.QUOTED_NOT_DNE, 0 },
		};
    }
}
