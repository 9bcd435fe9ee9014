/*
 * Builds a token table from the embedded resource "AX.MC7plus.Assembler.Parser.Gen.trace.txt" and
 * looks up token numbers by name in it. Load reads the resource line by line and turns each
 * matching line into a TokenInfo, stopping at the first line that contains "Literal Tokens". The
 * single Vocabulary is created once through a Lazy and exposed as Instance. Lookups only read the
 * list that Load produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AX.MC7plus.Assembler.Parser
{
    public readonly struct TokenInfo
    {
        public int Number { get; }
        public string GrammarName { get; }

        public TokenInfo(int number, string grammarName)
        {
            Number = number;
            GrammarName = grammarName;
        }

        public override string ToString()
        {
            return $"[{Number}]: {GrammarName}";
        }
    }

    public class Vocabulary
    {
        private Vocabulary()
        {
        }

        private static Lazy<Vocabulary> InstanceLazy { get; } = new Lazy<Vocabulary>(Load);
        /// <summary>
        /// Static initializers run in textual order, so InstanceLazy already exists here. Reading
        /// its Value at this point loads the table as soon as the type's statics are initialized,
        /// not on the first read of Instance.
        /// </summary>
        public static Vocabulary Instance { get; } = InstanceLazy.Value;
        public IReadOnlyList<TokenInfo> Tokens { get; private set; }
        public int GetTokenNumber(string tokenName)
        {
            if (tokenName == null)
            {
                throw new ArgumentNullException(nameof(tokenName));
            }
            
            var tokenInfo = Tokens.FirstOrDefault(t => t.GrammarName == tokenName);
            // A miss yields default(TokenInfo), whose GrammarName is null, so -1 is returned. When
            // names repeat, the first entry wins.
            if (tokenInfo.GrammarName != null)
            {
                return tokenInfo.Number;
            }

            return -1;
        }
        public int NoSymTokenNumber { get; private set; }

        private static Vocabulary Load()
        {
            using (var s = typeof(Vocabulary).Assembly.GetManifestResourceStream(
                "AX.MC7plus.Assembler.Parser.Gen.trace.txt"))
            {
                using (var reader = new StreamReader(s))
                {
                    var tokens = new List<TokenInfo>();
                    string line;
                    int noSymTokenNumber = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (Regex.IsMatch(line, "Literal Tokens", RegexOptions.Compiled))
                        {
                            break;
                        }

                        // The pattern is unanchored, and the lazy name ends at the first
                        // whitespace, which must follow it. So "12   ident  x" gives (12,
                        // "ident"), while a line whose name runs to the end of the line is
                        // skipped.
                        var match = Regex.Match(line,
                            @"(?<nr>\d+)\s+(?<name>.+?)\s+", RegexOptions.Compiled);
                        if (match.Success)
                        {
                            int number = int.Parse(match.Groups["nr"].Value);
                            string name = match.Groups["name"].Value;
                            tokens.Add(new TokenInfo(number, name));
                            if (name == "???")
                            {
                                // Stays 0 when no "???" line appears, and a later "???" line
                                // overrides an earlier one.
                                noSymTokenNumber = number;
                            }
                        }
                    }

                    return new Vocabulary
                    {
                        Tokens = tokens,
                        NoSymTokenNumber = noSymTokenNumber
                    };
                }
            }
        }
    }
}
