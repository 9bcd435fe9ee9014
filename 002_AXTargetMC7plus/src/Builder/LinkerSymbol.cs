using JetBrains.Annotations;
using System;

namespace AX.Target.MC7plus.Builder
{
    /// <summary>
    /// Represents a globally unique symbol.
    /// </summary>
    internal readonly struct LinkerSymbol : IEquatable<LinkerSymbol>
    {
        /// <summary>
        /// A default instance of this struct has a null Text despite the annotation; equality still
        /// works through the ordinal comparer, and hashing gives 0.
        /// </summary>
        public LinkerSymbol([NotNull] string text)
        {
            Text = text;
        }

        [NotNull]
        public string Text { get; }

        /// <summary>
        /// Comparison is ordinal, so symbols differing only in case or culture-specific equivalence
        /// are distinct.
        /// </summary>
        public bool Equals(LinkerSymbol other)
        {
            return StringComparer.Ordinal.Equals(Text, other.Text);
        }

        public override bool Equals(object obj)
        {
            return obj is LinkerSymbol symbol && Equals(symbol);
        }

        /// <summary>
        /// Uses the same ordinal comparer as Equals so equal symbols always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Text == null ? 0 : StringComparer.Ordinal.GetHashCode(Text);
        }

        /// <summary>
        /// Gets the symbol text.
        /// </summary>
        /// <returns>The symbol text</returns>
        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// Constructs <see cref="LinkerSymbol"/>.
        /// </summary>
        /// <param name="text">The symbol text.</param>
        public static implicit operator LinkerSymbol([NotNull] string text)
        {
            return new LinkerSymbol(text);
        }

        public static bool operator ==(LinkerSymbol lhs, LinkerSymbol rhs) => lhs.Equals(rhs);
        public static bool operator !=(LinkerSymbol lhs, LinkerSymbol rhs) => !(lhs == rhs);
    }
}
