using System.IO;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class LiteralsTests
    {
        private readonly StringWriter _messages = new StringWriter();
        private readonly Errors _errors;
        private readonly Literals _literals;

        public LiteralsTests()
        {
            _errors = new Errors { errorStream = _messages };
            _literals = new Literals(_errors);
        }

        private static Token T(string text) => new Token { val = text, line = 3, col = 7 };

        [Fact]
        public void ConvertsLiteralsToTheirBinaryValues()
        {
            Assert.Equal(0xFFFFUL, _literals.BitString(T("16#FF_FF"), Literals.Range.Word));
            Assert.Equal(0b1010UL, _literals.BitString(T("BYTE#2#1010"), Literals.Range.Byte));
            // 0x3F800000 is the IEEE 754 single-precision bit pattern of 1.0.
            Assert.Equal(0x3F800000UL, _literals.Float(T("1.0"), Literals.Range.Real, true));
            Assert.Equal(1000UL, _literals.Duration(T("T#1S"), Literals.Range.Time, false));
            // Underscores are separators, so T#1_0S reads as 10 seconds, which is 10,000 ms.
            Assert.Equal(10_000UL, _literals.Duration(T("T#1_0S"), Literals.Range.Time, false));
            Assert.Equal(0x0250UL, _literals.Duration(T("S5T#2500MS"), Literals.Range.Time, false));
            // D#1990-01-02 gives 1, one day after 1990-01-01.
            Assert.Equal(1UL, _literals.Date(T("D#1990-01-02"), Literals.Range.Date));
            // One hour gives 3,600,000 ms.
            Assert.Equal(3_600_000UL, _literals.PointInTime(T("TOD#01:00:00"), Literals.Range.TOD, false));
            Assert.Equal(0, _errors.count);
        }

        [Fact]
        public void ReportsAValueOutsideItsRangeAndGivesTheMaximum()
        {
            // 256 does not fit Byte's 0..255. The result is clamped to 255 and exactly one error
            // is counted.
            Assert.Equal(255UL, _literals.UnsignedNumber(T("2_56"), Literals.Range.Byte));
            Assert.Equal(1, _errors.count);
            Assert.Equal("-- line 3 col 7: 256 exceeds the value range of 0..255", _messages.ToString().Trim());
        }

        [Fact]
        public void ANegativeDurationKeepsItsTwosComplement()
        {
            // A duration of -1 ms is returned as 64-bit two's complement, with all bits set.
            Assert.Equal(ulong.MaxValue, _literals.Duration(T("T#-1MS"), Literals.Range.Time, false));
        }

        [Fact]
        public void ReportsAnImpossibleDate()
        {
            _literals.Date(T("D#1990-02-30"), Literals.Range.Date);
            Assert.Contains("Invalid date 'D#1990-02-30'", _messages.ToString());
        }

        [Fact]
        public void ChecksNativeSlotNumbersPerScopeAndLocation()
        {
            // 64 is out of range for a KB byte slot and yields 63. PB with Word yields 0, with an
            // error naming SLOT16. 70000 is accepted for KB with L. That gives two errors in
            // total.
            Assert.Equal(63u, _literals.NativeSlotNumber(T("64"), Scope.KB, Location.Byte));
            Assert.Equal(0u, _literals.NativeSlotNumber(T("1"), Scope.PB, Location.Word));
            Assert.Equal(70_000u, _literals.NativeSlotNumber(T("70000"), Scope.KB, Location.L));
            Assert.Equal(2, _errors.count);
            Assert.Contains("Invalid native access PB SLOT16", _messages.ToString());
        }
    }
}
