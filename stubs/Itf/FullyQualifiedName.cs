// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.Builder.Itf
{
    /// <summary>
    /// A dotted name: the qualifiers followed by the local name. Equal names print the same text.
    /// </summary>
    public readonly struct FullyQualifiedName : IEquatable<FullyQualifiedName>
    {
        private readonly string[] parts;

        /// <summary>Parses dotted text; every '.' separates two parts.</summary>
        public FullyQualifiedName(string name)
        {
            parts = (name ?? throw new ArgumentNullException(nameof(name))).Split('.');
        }

        /// <summary>The name <paramref name="localName"/> inside <paramref name="qualifiers"/> (null: none).</summary>
        public FullyQualifiedName(string localName, IEnumerable<string> qualifiers)
        {
            parts = (qualifiers ?? Enumerable.Empty<string>())
                .Append(localName ?? throw new ArgumentNullException(nameof(localName))).ToArray();
        }

        /// <summary>All parts, the local name last.</summary>
        public IReadOnlyList<string> Parts => parts ?? Array.Empty<string>();

        /// <summary>The parts without the local name.</summary>
        public IEnumerable<string> Qualifiers => Parts.Take(Parts.Count - 1);

        public string LocalName => parts == null ? string.Empty : parts[parts.Length - 1];

        public override string ToString() => parts == null ? string.Empty : string.Join(".", parts);

        public bool Equals(FullyQualifiedName other) => Parts.SequenceEqual(other.Parts, StringComparer.Ordinal);

        public override bool Equals(object obj) => obj is FullyQualifiedName other && Equals(other);

        /// <summary>FNV-1a over the dotted text, so the value is the same in every process.</summary>
        public override int GetHashCode()
        {
            var hash = 2166136261u;
            foreach (var c in ToString())
            {
                hash = (hash ^ c) * 16777619u;
            }

            return (int)hash;
        }

        public static bool operator ==(FullyQualifiedName left, FullyQualifiedName right) => left.Equals(right);

        public static bool operator !=(FullyQualifiedName left, FullyQualifiedName right) => !left.Equals(right);

        public static implicit operator FullyQualifiedName(string name) => new FullyQualifiedName(name);
    }
}
