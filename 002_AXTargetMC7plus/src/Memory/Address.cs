/*
 * Identifies a memory location by an optional linker symbol, a memory area and an offset, and
 * serves as an equality- and hash-comparable value. An extern address carries a symbol in the
 * `__Extern` area with a zero offset. A symbol-less address in the `__Extern` area does not count
 * as extern.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory
{
    using MC7plus = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

    internal readonly struct Address : IEquatable<Address>
    {
        public LinkerSymbol? Symbol { get; }
        public MC7plus.Area Area { get; }
        public Offset Offset { get; }

        public Address(in LinkerSymbol symbol, MC7plus.Area area, in Offset offset)
        {
            Area = area;
            Offset = offset;
            Symbol = symbol;
        }
        /// <summary>
        /// Fixes the area to `__Extern` and the offset to its default, so only the symbol tells two
        /// extern addresses apart.
        /// </summary>
        public Address(in LinkerSymbol externSymbol)
        {
            Area = MC7plus.Area.__Extern;
            Offset = default;
            Symbol = externSymbol;
        }

        public Address(MC7plus.Area area, in Offset offset)
        {
            Area = area;
            Offset = offset;
            Symbol = null;
        }

        /// <summary>
        /// Needs both a symbol and the `__Extern` area, so an address built from area and offset
        /// alone is never extern, even in `__Extern`.
        /// </summary>
        public bool IsExternAddress => Symbol.HasValue && Area == MC7plus.Area.__Extern;

        public bool Equals(Address other)
        {
            // The static `object.Equals` lets two symbol-less addresses compare equal.
            return Equals(Symbol, other.Symbol) && Area == other.Area && Offset.Equals(other.Offset);
        }

        public override bool Equals(object? obj)
        {
            return obj is Address a && Equals(a);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines symbol, area and offset by multiplying the running hash by 397 and
                // XOR-ing in the next part, with `unchecked` letting the product wrap.
                var hashCode = (Symbol.HasValue ? Symbol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int) Area;
                hashCode = (hashCode * 397) ^ Offset.GetHashCode();
                return hashCode;
            }
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            string symbolString = Symbol.HasValue ? Symbol + " " : string.Empty;
            // The symbol text already ends with a space, so extern addresses print as "extern "
            // plus the symbol, without area or offset.
            if (!IsExternAddress)
            {
                return $"{symbolString}{Area} {Offset}";
            }
            else
            {
                return $"extern {symbolString}";
            }
        }
    }
}
