using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using AX.MC7plus.Assembler.Mc7Plus;
using static AX.MC7plus.Assembler.Parser.Literals.Range;
using Scope = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope;
using Location = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location;

namespace AX.MC7plus.Assembler.Parser
{
    /// <summary>
    /// Helper for statically typed literal conversions into uisp byte representations.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class Literals
    {
        /// <summary>
        /// Each pair is an inclusive (minimum, maximum). The fields are mutable statics, so a
        /// change made here affects every later range check.
        /// </summary>
        public static class Range
        {
            public static (ulong, ulong) ULint = (ulong.MinValue, ulong.MaxValue);
            public static (ulong, ulong) UInt = (0, ushort.MaxValue);
            public static (long, long) LInt = (long.MinValue, long.MaxValue);
            /// <summary>
            /// Real is checked as a double against the float limits so that a too-large value is
            /// reported before it is narrowed to Single.
            /// </summary>
            public static (double, double) Real = (Single.MinValue, Single.MaxValue);
            public static (double, double) LReal = (Double.MinValue, Double.MaxValue);
            public static (ulong, ulong) BitAddress = (0, 7);
            public static (ulong, ulong) Offset = (0, 16777216);
            public static (ulong, ulong) BlockNumber = (0, 65536);
            public static (ulong, ulong) Byte = (byte.MinValue, byte.MaxValue);
            public static (ulong, ulong) Word = (ushort.MinValue, ushort.MaxValue);
            public static (ulong, ulong) DWord = (uint.MinValue, uint.MaxValue);
            public static (ulong, ulong) LWord = (ulong.MinValue, ulong.MaxValue);
            public static (decimal, decimal) Time = (Int32.MinValue, Int32.MaxValue);
            /// <summary>
            /// S5Time is given in milliseconds. ToS5Time divides by 10 before encoding, so 9990000
            /// ms becomes 999 with the largest time base.
            /// </summary>
            public static (decimal, decimal) S5Time = (0, 9990000);
            public static (decimal, decimal) LTime = (long.MinValue, long.MaxValue);
            /// <summary>
            /// LDT is counted in nanoseconds since 1970-01-01, so values before that epoch are
            /// negative and are rejected by a lower bound of zero.
            /// </summary>
            public static (decimal, decimal) LDT = (0L, long.MaxValue);
            public static (ulong, ulong) Date = (0UL, 65535UL);
            public static (ulong, ulong) TOD = (0UL, 4294967295UL);
            public static (ulong, ulong) LTOD = (0UL, 18446744073709551615UL);
            public static (ulong, ulong) Counter = (0, 999);
            /// <summary>
            /// These are slot ranges per scope and access width. A pair that is missing here is
            /// reported as an invalid native access, not as out of range.
            /// </summary>
            public static IDictionary<Scope, IDictionary<Location, (ulong, ulong)>> SlotRanges { get; } =
                new Dictionary<Scope, IDictionary<Location, (ulong, ulong)>>
                {
                    [Scope.KB] = new Dictionary<Location, (ulong, ulong)>
                    {
                        [Location.Byte] = (0, 63),
                        [Location.Word] = (0, 31),
                        [Location.DWord] = (0, 31),
                        [Location.LWord] = (0, 31),
                        [Location.Bit] = (0, 31),
                        [Location.BitAddress] = (0, 5)
                    },
                    [Scope.PB] = new Dictionary<Location, (ulong, ulong)>
                    {
                        [Location.Byte] = (0, 15),
                        [Location.LWord] = (0, 7),
                    },
                    [Scope.LD] = new Dictionary<Location, (ulong, ulong)>
                    {
                        // LD is effectively unbounded, but NativeSlotNumber still narrows the
                        // result to uint.
                        [Location.Byte] = (ulong.MinValue, ulong.MaxValue),
                        [Location.Word] = (ulong.MinValue, ulong.MaxValue),
                        [Location.DWord] = (ulong.MinValue, ulong.MaxValue),
                        [Location.LWord] = (ulong.MinValue, ulong.MaxValue),
                        [Location.Bit] = (ulong.MinValue, ulong.MaxValue),
                        [Location.BitAddress] = (ulong.MinValue, ulong.MaxValue)
                    },
                    [Scope.I] = new Dictionary<Location, (ulong, ulong)>
                    {
                        [Location.Byte] = (0, 63),
                        [Location.Word] = (0, 63),
                        [Location.DWord] = (0, 63),
                        [Location.LWord] = (0, 63),
                        [Location.Bit] = (0, 63),
                        [Location.BitAddress] = (0, 31)
                    },
                    [Scope.Q] = new Dictionary<Location, (ulong, ulong)>
                    {
                        [Location.Byte] = (0, 63),
                        [Location.Word] = (0, 63),
                        [Location.DWord] = (0, 63),
                        [Location.LWord] = (0, 63),
                        [Location.Bit] = (0, 63),
                        [Location.BitAddress] = (0, 31)
                    }
                };
        }

        /// <summary>
        /// All the unit factors below are ulong. Duration multiplies the parsed count by one of
        /// them and then casts the product to long, so a count large enough to overflow does so
        /// silently.
        /// </summary>
        private const ulong DToNs = 24L * 3600 * 1000 * 1000 * 1000L;
        private const ulong HToMs = 60 * 60 * 1000;
        private const ulong HToNs = 60L * 60 * 1000 * 1000 * 1000L;
        private const ulong MinToMs = 60 * 1000;
        private const ulong MinToNs = 60 * 1000 * 1000 * 1000L;
        private const ulong SToMs = 1000;
        private const ulong SToNs = 1000 * 1000 * 1000L;
        private const ulong MsToNs = 1000 * 1000L;
        private const ulong UsToNs = 1000L;

        /// <summary>One tick in the underlying .NET tick count is 100 ns</summary>
        private const long TicksToNanos = 100;

        /// <summary>
        /// These are epoch anchors. Date counts days from 1990-01-01 and LDateAndTime counts
        /// nanoseconds from 1970-01-01.
        /// </summary>
        private readonly DateTime _1990_1_1 = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly DateTime _1970_1_1 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="errors">The errors.</param>
        public Literals(Errors errors)
        {
            Errors = errors;
        }

        /// <summary>
        /// Gets the errors.
        /// </summary>
        /// <value>The errors.</value>
        private Errors Errors { get; }

        /// <summary>
        /// Scrape a bit address (format: OffsetUint.BitAddressUint).
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>Result</returns>
        public Offset BitAddress(Token token)
        {
            // Underscores are digit separators and are dropped before the text is parsed.
            var s = token.val.Replace("_", string.Empty);

            // The token is expected to contain a dot. If it has none, dot is -1 and Substring
            // throws instead of an error being reported.
            int dot = s.IndexOf('.');

            uint offset =
                (uint) ParseUnsigned(token.line, token.col, s.Substring(0, dot), Range.Offset, 10);
            uint bitAddress =
                (uint) ParseUnsigned(token.line, token.col, s.Substring(dot + 1),
                    Range.BitAddress);

            return new Offset(offset, bitAddress);
        }

        /// <summary>
        /// Converts a user written literal to whatever the native code expects
        /// if the scope and location are written in approximately the correct way.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="scope">The scope.</param>
        /// <param name="location">The location.</param>
        /// <returns>number</returns>
        public uint NativeSlotNumber(Token token, Scope scope, Location location)
        {
            // Location.L bypasses the scope table and accepts any ulong, truncated to uint.
            if (location == Location.L)
            {
                return (uint) UnsignedNumber(token, ULint);
            }

            if (!SlotRanges.TryGetValue(scope, out var scopeRange))
            {
                Errors.SemErr(token.line, token.col, $"Invalid native scope {scope}");
                // After an error is reported the method returns 0, so assembly can continue and
                // more diagnostics can be collected.
                return 0;
            }

            if (!scopeRange.TryGetValue(location, out var range))
            {
                Errors.SemErr(token.line, token.col, $"Invalid native access {scope} {location}");
                return 0;
            }
            
            return (uint) UnsignedNumber(token, range);
        }

        /// <summary>
        /// Unsigned literal format examples: 1234_56_789.   7.  014.356
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>Result</returns>
        public ulong UnsignedNumber(Token token, (ulong, ulong) range)
        {
            string s = token.val.Replace("_", string.Empty);
            return ParseUnsigned(token.line, token.col, s, range);
        }

        /// <summary>
        /// Signed literal format examples: 1234_56_789.   7.  014.356  +357   -2334.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>Result</returns>
        public long SignedNumber(Token token, (long, long) range)
        {
            string s = token.val.Replace("_", string.Empty);

            try
            {
                // Int64.Parse uses the current culture and throws FormatException on malformed
                // text, which is not caught here. Only overflow is reported.
                long value = Int64.Parse(s);
                if (value >= range.Item1 && value <= range.Item2)
                {
                    return value;
                }

                ReportOutOfRange(token.line, token.col, token.val, range);
            }
            catch (OverflowException)
            {
                ReportOutOfRange(token.line, token.col, token.val, range);
            }

            // This fallback is reached only after an error has been reported.
            return range.Item2;
        }


        /// <summary>
        /// Converts the given bit string literal (of the forms 2#1111, 16#FFFF) to it's numeric value.
        /// The result should only be interpreted as numeric literal! Because it is intended to be a bit string!
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>binary representation</returns>
        public ulong BitString(Token token, (ulong, ulong) range)
        {
            // Everything up to the last '#' is the radix prefix; 2# and 8# name their base, any
            // other prefix reads the digits as hexadecimal.
            int index = token.val.LastIndexOf("#", StringComparison.OrdinalIgnoreCase);
            string radix = token.val.Substring(0, index).Split('#')[^1];
            int @base = radix == "2" || radix == "8" ? int.Parse(radix) : 16;
            string hex = (@base == 16 ? "0x" : string.Empty) + token.val.Substring(index + 1)
                             .Replace("_", string.Empty);

            return ParseUnsigned(token.line, token.col, hex, range, @base);
        }

        /// <summary>
        /// Converts the given real or lreal literal to its uisp byte representation.
        /// Examples: 3.14_15_e+00    1.34E-12    1.0e+6 -0.001_234.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <param name="single">If set to <c>true</c> [single].</param>
        /// <returns>
        /// Result
        /// </returns>
        public ulong Float(Token token, (double, double) range, bool single)
        {
            // If parsing overflows, the range maximum is emitted in place of the value.
            double value = range.Item2;

            string s = token.val.Replace("_", string.Empty);

            try
            {
                value = Double.Parse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture.NumberFormat);
                if (value >= range.Item1 && value <= range.Item2)
                {
                    // &nop, this accepted input
                }
                else
                {
                    ReportOutOfRange(token.line, token.col, token.val, range);
                }
            }
            catch (OverflowException)
            {
                ReportOutOfRange(token.line, token.col, token.val, range);
            }

            // A single-precision value goes in the low 4 bytes and the upper 4 stay zero. For
            // example, 1.0f becomes 0x000000003F800000.
            if (single)
            {
                var bytes = new byte[8];
                Buffer.BlockCopy(BitConverter.GetBytes((Single) value), 0, bytes, 0, 4);
                return BitConverter.ToUInt64(bytes, 0);
            }

            // A double keeps its raw IEEE 754 bit pattern, reinterpreted as ulong.
            return BitConverter.ToUInt64(BitConverter.GetBytes(value), 0);
        }

        private static Regex PointInTimePattern { get; } =
            new Regex(@".+?\#(?<H>\d(_?\d)*)\:(?<M>\d(_?\d)*)\:(?<S>\d(_?\d)*)(\.(?<Frac>\d(_?\d)*))?",
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture |
                RegexOptions.IgnoreCase);

        /// <summary>
        /// Every unit is optional and the units must appear in the order D, H, M, S, MS, US, NS.
        /// The sign applies to the whole duration. An input with no units still matches and gives
        /// 0.
        /// </summary>
        private static Regex DurationPattern { get; } = new Regex(
            @"(?<Kind>.+?)\#(?<Sign>[\+\-])?(?:(?<D>\d(?:_?\d)*)D_?)?(?:(?<H>\d(?:_?\d)*)H_?)?(?:(?<M>\d(?:_?\d)*)M(?!S)_?)?(?:(?<S>\d(?:_?\d)*)S_?)?(?:(?<MS>\d(?:_?\d)*)MS_?)?(?:(?<US>\d(?:_?\d)*)US_?)?(?:(?<NS>\d(?:_?\d)*)NS_?)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture |
            RegexOptions.IgnoreCase);

        private static Regex DatePattern { get; } =
            new Regex(@".+?\#(?<Y>\d(_?\d)*)-(?<M>\d(_?\d)*)-(?<D>\d(_?\d)*)",
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture |
                RegexOptions.IgnoreCase);

        private static Regex DateAndTimePattern { get; } =
            new Regex(@".+?\#(?<Y>\d(_?\d)*)-(?<M>\d(_?\d)*)-(?<D>\d(_?\d)*)-(?<H>\d(_?\d)*)\:(?<m>\d(_?\d)*)\:(?<S>\d(_?\d)*)(\.(?<Frac>\d(_?\d)*))?",
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture |
                RegexOptions.IgnoreCase);

        /// <summary>
        /// Converts the given time duration in the form '(l)time#[-][dd]d[_][hh]h[_][mm]m[_][ss]s[_][ms]ms
        /// [_][us]us[_][ns]ns' into it's pascal byte representation. Time and l_time share the same pascal
        /// representation! Depending on the nanos argument a (l_)toddur or (l_)time value is returned.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <param name="nanos">If set to <c>true</c> [nanos].</param>
        /// <returns>
        /// Result
        /// </returns>
        public ulong Duration(Token token, (decimal, decimal) range, bool nanos)
        {
            decimal value = 0M;

            var match = DurationPattern.Match(token.val);
            if (match.Success)
            {
                bool isNegative = match.Groups["Sign"].Value == "-";

                // Each unit is scaled to nanoseconds and added to, or subtracted from, the running
                // decimal total. A count whose nanoseconds would not fit a long is reported.
                void AddUnit(Group group, (ulong, ulong) r, ulong factor)
                {
                    if (!group.Success)
                    {
                        return;
                    }

                    long val = (long) (ParseUnsigned(token.line, token.col, group.Value, (r.Item1, r.Item2 / factor)) * factor);

                    if (isNegative)
                    {
                        value -= val;
                    }
                    else
                    {
                        value += val;
                    }
                }

                // D must be matched before M and MS only because the regex fixes the order of the
                // units. Here the order of the calls does not change the sum.
                AddUnit(match.Groups["D"], (ulong.MinValue, long.MaxValue), DToNs);
                AddUnit(match.Groups["H"], (ulong.MinValue, long.MaxValue), HToNs);
                AddUnit(match.Groups["M"], (ulong.MinValue, long.MaxValue), MinToNs);
                AddUnit(match.Groups["S"], (ulong.MinValue, long.MaxValue), SToNs);
                AddUnit(match.Groups["MS"], (ulong.MinValue, long.MaxValue), MsToNs);
                AddUnit(match.Groups["US"], (ulong.MinValue, long.MaxValue), UsToNs);
                AddUnit(match.Groups["NS"], (ulong.MinValue, long.MaxValue), 1);

                // Without nanos the result is in milliseconds. For example, T#1S is 1000000000 ns,
                // which becomes 1000.
                if (!nanos)
                {
                    value /= 1000000M;
                }

                // S5T literals bypass the caller's range and are encoded against S5Time instead.
                if (match.Groups["Kind"].Value.StartsWith("S5T", StringComparison.OrdinalIgnoreCase))
                {
                    return (ulong) ToS5Time(token, value);
                }

                if (value < range.Item1)
                {
                    ReportOutOfRange(token.line, token.col,
                        token.val, range);
                    value = range.Item1;
                }
                else if (value > range.Item2)
                {
                    ReportOutOfRange(token.line, token.col,
                        token.val, range);
                    value = range.Item2;
                }
            }
            else
            {
                ReportInvalidLiteral(token);
            }

            // A negative duration is kept as its two's-complement bit pattern in a ulong.
            return BitConverter.ToUInt64(BitConverter.GetBytes((long) value), 0);
        }

        /// <summary>
        /// Converts the given date literal (of the form DATE#YYYY-MM-DD) to it's numeric value
        /// (i.e. days starting from D#1990-1-1)
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>binary representation</returns>
        public ulong Date(Token token, (ulong, ulong) range)
        {
            ulong result = default;
            var match = DatePattern.Match(token.val);
            if (match.Success)
            {
                // Years outside 1990..2169 are reported here, and the clamped value still reaches
                // DateTime.
                int year = (int) ParseUnsigned(token.line, token.col, match.Groups["Y"].Value,
                    (1990, 2169), 10
                );
                int month =
                    (int) ParseUnsigned(token.line, token.col, match.Groups["M"].Value, (1, 12), 10
                    );
                int day =
                    (int) ParseUnsigned(token.line, token.col, match.Groups["D"].Value, (1, 31), 10
                    );
                // Impossible dates such as 2-30 make DateTime throw, and that is reported as an
                // invalid date.
                try
                {
                    var d = (new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc) - _1990_1_1)
                        .TotalDays;
                    // TotalDays is whole for midnight-to-midnight spans. For example, 1990-01-02
                    // gives 1.
                    result = (ulong) d;

                    if (d < 0)
                    {
                        ReportOutOfRange(token.line, token.col, token.val, range);
                        result = range.Item1;
                    }
                    else if (result > range.Item2)
                    {
                        ReportOutOfRange(token.line, token.col, token.val, range);
                        result = range.Item2;
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    ReportInvalidDate(token);
                }
            }
            else
            {
                ReportInvalidLiteral(token);
            }

            return result;
        }

        /// <summary>
        /// Converts the given date and time literal (of the form DT#YYYY-MM-DD-hh:mm:ss(:fractional-seconds))
        /// to it's numeric representation (i.e. nanoseconds since DT#1970-01-01-00:00:00)
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>binary representation</returns>
        public ulong LDateAndTime(Token token, (decimal, decimal) range)
        {
            long result = default;
            var match = DateAndTimePattern.Match(token.val);
            if (match.Success)
            {
                int year = (int) ParseUnsigned(token.line, token.col, match.Groups["Y"].Value,
                    (1970, 2262), 10);
                int month =
                    (int) ParseUnsigned(token.line, token.col, match.Groups["M"].Value, (1, 12), 10
                    );
                int day = (int) ParseUnsigned(token.line, token.col, match.Groups["D"].Value, (1, 31), 10);
                int hour =
                    (int) ParseUnsigned(token.line, token.col, match.Groups["H"].Value, (0, 23), 10
                    );
                int minute = (int) ParseUnsigned(token.line, token.col, match.Groups["m"].Value,
                    (0, 59), 10);
                int second =
                    (int) ParseUnsigned(token.line, token.col, match.Groups["S"].Value, (0, 59), 10
                    );

                // The fraction is added after the whole seconds have been converted to
                // nanoseconds.
                long nanos = 0;
                var frac = match.Groups["Frac"];
                if (frac.Length > 0)
                {
                    nanos = Fraction(token, frac.Value, true);
                }

                try
                {
                    // The subtraction is done in decimal so that multiplying ticks by 100 does not
                    // overflow before the range check. 1970-01-01-00:00:01 gives 10000000 ticks,
                    // which is 1000000000 ns.
                    result = (long) (((decimal) new DateTime(year, month, day, hour, minute, second,
                                         DateTimeKind.Utc).Ticks - _1970_1_1.Ticks) * TicksToNanos);
                    result = checked(result + nanos);

                    if (result < range.Item1)
                    {
                        ReportOutOfRange(token.line, token.col, token.val, range);
                        result = (long) range.Item1;
                    }
                    else if (result > range.Item2)
                    {
                        ReportOutOfRange(token.line, token.col, token.val, range);
                        result = (long) range.Item2;
                    }
                }
                catch (OverflowException)
                {
                    ReportOutOfRange(token.line, token.col, token.val, range);
                    result = (long) range.Item2;
                }
                catch (ArgumentOutOfRangeException)
                {
                    ReportInvalidDate(token);
                }
            }
            else
            {
                ReportInvalidLiteral(token);
            }

            return BitConverter.ToUInt64(BitConverter.GetBytes(result), 0);
        }

        /// <summary>
        /// Converts the given time of day literal (of the form TOD#hh:mm:ss(.fractional-seconds)) to
        /// it's numeric representation (i.e. milliseconds or nanoseconds since TOD#00:00:00) depending
        /// on nanos.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <param name="nanos">if set to <c>true</c> nano seconds are used.</param>
        /// <returns>binary representation</returns>
        public ulong PointInTime(Token token, (ulong, ulong) range, bool nanos)
        {
            ulong result = default;
            var match = PointInTimePattern.Match(token.val);
            if (match.Success)
            {
                // The time is built in milliseconds first and scaled to nanoseconds only
                // afterwards. For example, 01:00:00 is 3600000 ms, or 3600000000000 ns.
                result += ParseUnsigned(token.line, token.col, match.Groups["H"].Value,
                    (ulong.MinValue, 23), 10) * HToMs;
                result += ParseUnsigned(token.line, token.col, match.Groups["M"].Value,
                    (ulong.MinValue, 59), 10) * MinToMs;
                result += ParseUnsigned(token.line, token.col, match.Groups["S"].Value,
                    (ulong.MinValue, 59), 10) * SToMs;
                // Scaling has to happen before the fraction is added, because Fraction already
                // returns its value in the target unit.
                if (nanos)
                {
                    result *= MsToNs;
                }

                var frac = match.Groups["Frac"];
                if (frac.Length > 0)
                {
                    result += (ulong) Fraction(token, frac.Value, nanos);
                }

                if (result < range.Item1)
                {
                    ReportOutOfRange(token.line, token.col, token.val, range);
                    result = range.Item1;
                }
                else if (result > range.Item2)
                {
                    ReportOutOfRange(token.line, token.col, token.val, range);
                    result = range.Item2;
                }
            }
            else
            {
                ReportInvalidLiteral(token);
            }

            return result;
        }

        /// <summary>
        /// Converts the given BCD literal (of the form BCD#1234) to its packed value, one decimal
        /// digit per nibble (BCD#1234 gives 0x1234).
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>binary representation</returns>
        public ulong Bcd(Token token, (ulong, ulong) range)
        {
            string digits = token.val.Substring(token.val.IndexOf('#') + 1).Replace("_", string.Empty);
            if (!Regex.IsMatch(digits, @"^\d+$"))
            {
                ReportInvalidLiteral(token);
                return 0;
            }

            return ParseUnsigned(token.line, token.col, digits, range, 16);
        }

        /// <summary>
        /// Converts the given counter literal (of the form C#123) to its BCD coded value
        /// (C#123 gives 0x123).
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="range">The range.</param>
        /// <returns>binary representation</returns>
        public ulong Counter(Token token, (ulong, ulong) range)
        {
            string digits = token.val.Substring(token.val.IndexOf('#') + 1).Replace("_", string.Empty);
            if (!Regex.IsMatch(digits, @"^\d+$"))
            {
                ReportInvalidLiteral(token);
                return 0;
            }

            return Convert.ToUInt64(ParseUnsigned(token.line, token.col, digits, range, 10).ToString(), 16);
        }

        /// <summary>
        /// Converts the given date and time literal (of the form DT#YYYY-MM-DD-hh:mm:ss(.fractional-seconds))
        /// to the 8 BCD coded bytes of a DATE_AND_TIME, read as one big-endian number: year (last two
        /// digits, 1990..2089), month, day, hour, minute, second, three millisecond digits and the
        /// day of the week (1 = Sunday).
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>binary representation</returns>
        public ulong DateAndTime(Token token)
        {
            var dateTime = ScrapeDateAndTime(token, (1990, 2089), false, out long millis);
            if (dateTime == null)
            {
                return 0;
            }

            var d = dateTime.Value;
            return Convert.ToUInt64(
                $"{d.Year % 100:D2}{d.Month:D2}{d.Day:D2}{d.Hour:D2}{d.Minute:D2}{d.Second:D2}{millis:D3}{(int) d.DayOfWeek + 1}",
                16);
        }

        /// <summary>
        /// Converts the given date and time literal (of the form DTL#YYYY-MM-DD-hh:mm:ss(.fractional-seconds))
        /// to the 12 bytes of a DTL: year (2 bytes), month, day, day of the week (1 = Sunday), hour,
        /// minute, second and nanoseconds (4 bytes), big-endian.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>binary representation</returns>
        public byte[] DateAndTimeLong(Token token)
        {
            var dateTime = ScrapeDateAndTime(token, (1970, 2262), true, out long nanos);
            if (dateTime == null)
            {
                return new byte[12];
            }

            var d = dateTime.Value;
            return new[]
            {
                (byte) (d.Year >> 8), (byte) d.Year, (byte) d.Month, (byte) d.Day, (byte) ((int) d.DayOfWeek + 1),
                (byte) d.Hour, (byte) d.Minute, (byte) d.Second,
                (byte) (nanos >> 24), (byte) (nanos >> 16), (byte) (nanos >> 8), (byte) nanos
            };
        }

        /// <summary>
        /// Scrape the parts of a date and time literal, reports errors to the error component if
        /// needed. Returns null for an invalid literal or date.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="years">The range of the year.</param>
        /// <param name="nanos">if set to <c>true</c> the fraction is given in nanoseconds, else in milliseconds.</param>
        /// <param name="fraction">The fractional seconds.</param>
        /// <returns>Result</returns>
        private DateTime? ScrapeDateAndTime(Token token, (ulong, ulong) years, bool nanos, out long fraction)
        {
            fraction = 0;
            var match = DateAndTimePattern.Match(token.val);
            if (!match.Success)
            {
                ReportInvalidLiteral(token);
                return null;
            }

            int Part(string group, (ulong, ulong) range) =>
                (int) ParseUnsigned(token.line, token.col, match.Groups[group].Value, range, 10);

            int year = Part("Y", years), month = Part("M", (1, 12)), day = Part("D", (1, 31));
            int hour = Part("H", (0, 23)), minute = Part("m", (0, 59)), second = Part("S", (0, 59));
            var frac = match.Groups["Frac"];
            if (frac.Length > 0)
            {
                fraction = Fraction(token, frac.Value, nanos);
            }

            try
            {
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                ReportInvalidDate(token);
                return null;
            }
        }

        /// <summary>
        /// Converts the given string literal (of the form 'text', where '' stands for one quote)
        /// to its text.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>Result</returns>
        public string Text(Token token)
        {
            return token.val.Substring(1, token.val.Length - 2).Replace("''", "'");
        }

        /// <summary>
        /// Converts the given string literal to its single byte characters; characters beyond
        /// Latin-1 are reported.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>binary representation</returns>
        public byte[] Latin1String(Token token)
        {
            string text = Text(token);
            if (Regex.IsMatch(text, @"[^\u0000-\u00FF]"))
            {
                ReportInvalidLiteral(token);
            }

            return System.Text.Encoding.Latin1.GetBytes(text);
        }

        /// <summary>
        /// Converts TRUE or FALSE to 1 or 0.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>binary representation</returns>
        public ulong Bool(Token token)
        {
            return token.val == "TRUE" ? 1UL : 0UL;
        }

        /// <summary>
        /// Scrape a fractional number, reports errors to the error component if needed.
        /// Returns the milliseconds part or the nanos part depending on the nanos
        /// parameter.
        /// </summary>
        /// <param name="token">The (parent) token.</param>
        /// <param name="fracString">The fractional string.</param>
        /// <param name="nanos">if set to <c>true</c> and nanoseconds are used or milliseconds.</param>
        /// <returns>Result</returns>
        private long Fraction(Token token, string fracString, bool nanos)
        {
            fracString = fracString.Replace("_", string.Empty);
            int digits = fracString.Length;
            if (fracString.Length > 0)
            {
                if (nanos)
                {
                    // The numerator is limited to 9 digits for nanoseconds and 3 for milliseconds.
                    // More digits than that are reported and replaced by the maximum. The quotient
                    // is taken in decimal, exactly; past 28 digits it truncates to 0 either way.
                    return (long) (ParseUnsigned(token.line, token.col, fracString, (0, 999999999), 10)
                                   * 1000000000M / (decimal) Math.Pow(10, Math.Min(digits, 28)));
                }

                return (long) (ParseUnsigned(token.line, token.col, fracString, (0, 999), 10)
                               * 1000M / (decimal) Math.Pow(10, Math.Min(digits, 28)));
            }

            return 0;
        }

        /// <summary>
        /// Util to reduce boilerplate - parses an unsigned literal with error reporting
        /// baked into it.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="col">The col.</param>
        /// <param name="value">The value.</param>
        /// <param name="range">The range.</param>
        /// <param name="base">The base.</param>
        /// <returns>Result</returns>
        private ulong ParseUnsigned(int line, int col, string value, (ulong, ulong) range, int @base = 10)
        {
            try
            {
                string s = value.Replace("_", string.Empty);
                if (@base == 10)
                {
                    s = s.TrimStart(new[] {'0'});
                }

                // An empty string, or one made only of zeros, yields 0 without a range check, even
                // when the minimum is above 0.
                if (string.IsNullOrEmpty(s))
                {
                    return 0;
                }

                // Convert.ToUInt64 with base 16 accepts the "0x" prefix added by BitString.
                ulong result = Convert.ToUInt64(s, @base);
                if (result >= range.Item1 && result <= range.Item2)
                {
                    return result;
                }

                ReportOutOfRange(line, col, value, range);
            }
            catch (OverflowException)
            {
                ReportOutOfRange(line, col, value, range);
            }

            return range.Item2;
        }

        /// <summary>
        /// The value is encoded as a 16-bit BCD word: time base in bits 12-13, then three BCD
        /// digits. For example, 2500 ms becomes 250 units of 10 ms, giving 0x0250.
        /// </summary>
        private int ToS5Time(Token token, decimal millis)
        {
            ushort value = 0;

            if (millis < S5Time.Item1)
            {
                ReportOutOfRange(token.line, token.col, token.val, S5Time);
                return (int) (S5Time.Item1);
            }

            if (millis > S5Time.Item2)
            {
                ReportOutOfRange(token.line, token.col, token.val, S5Time);
                millis = S5Time.Item2;
            }

            // Each pass divides by 10, so the time bases are 10 ms, 100 ms, 1 s and 10 s.
            // Precision below the chosen base is truncated.
            millis /= 10;

            for (ushort code = 0; code <= 3; code++)
            {
                if (millis <= 999)
                {
                    var ones = (ushort) (millis % 10);
                    // tens and hundreds hold their digit times 10 and 100 until they are divided down.
                    // Decimal remainder keeps the fractional part of millis in ones.
                    var tens = (ushort) ((millis - ones) % 100);
                    var hundreds = (ushort) (millis - tens - ones);
                    tens /= 10;
                    hundreds /= 100;
                    value = (ushort) ((code << 12) | (hundreds << 8) | (tens << 4) | ones);
                    return value;
                }

                millis /= 10;
            }

            return value;
        }

        /// <summary>
        /// Reports an out of range diagnostic.
        /// </summary>
        /// <typeparam name="T">The value type</typeparam>
        /// <param name="line">The line.</param>
        /// <param name="col">The column.</param>
        /// <param name="value">The value.</param>
        /// <param name="range">The range.</param>
        private void ReportOutOfRange<T>(int line, int col, string value, (T, T) range)
        {
            // Errors contains a logger which generates culture specific statements
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            var (begin, end) = range;
            Errors.SemErr(line, col, $"{value} exceeds the value range of {begin}..{end}");
        }

        /// <summary>
        /// Reports an invalid literal diagnostic.
        /// </summary>
        /// <param name="token">The token.</param>
        private void ReportInvalidLiteral(Token token)
        {
            Errors.SemErr(token.line, token.col, "Invalid literal '" + token.val + "'");
        }

        /// <summary>
        /// Reports an invalid date errors.
        /// </summary>
        /// <param name="token">The token.</param>
        private void ReportInvalidDate(Token token)
        {
            Errors.SemErr(token.line, token.col, "Invalid date '" + token.val + "'");
        }
    }
}
