/*
 * Represents a pointer constant of four kinds, told apart by which optional parts are set: offset
 * only, area, area with a block number, or an ANY part with an optional block number.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class Ref
	{
		public (PlusType, uint)? AnyPart { get; }
		public uint? DBNumber { get; }
		public PlusArea? Area { get; }
		public Offset Offset { get; }
		
		public bool IsOffset => Area == null && DBNumber == null && AnyPart == null;
		public bool IsARef => Area != null && DBNumber == null && AnyPart == null;
		public bool IsMRef => Area != null && DBNumber != null && AnyPart == null;
		public bool IsAny => AnyPart != null;

		/// <summary>
		/// The constructor is private, so the four factories are the only way in. Each factory
		/// produces exactly one kind, so ToString never reaches its "P#???" fallback through them.
		/// </summary>
		private Ref(PlusArea? area, Offset offset, uint? dbNumber, (PlusType, uint)? any)
		{
			Area = area;
			Offset = offset;
			DBNumber = dbNumber;
			AnyPart = any;
		}

		public static Ref NewOffset(Offset offset) {
			return new Ref(null, offset, null, null);
		}

		public static Ref NewARef(PlusArea area, Offset offset) {
			return new Ref(area, offset, null, null);
		}

		public static Ref NewMRef(uint dbNumber, PlusArea area, Offset offset) {
			return new Ref(area, offset, dbNumber, null);
		}

		public static Ref NewAny(uint? dbNumber, PlusArea area, Offset offset, (PlusType, uint) anyPart) {
			return new Ref(area, offset, dbNumber, anyPart);
		}

		/// <summary>
		/// IsAny is tested last, but an ANY ref never passes the earlier checks, because those
		/// require AnyPart to be null.
		/// </summary>
		public override string ToString() {
			if (IsOffset) {
				return $"P#{Offset}";
			} else if (IsARef) {
				return $"P#{Area} {Offset}";
			} else if (IsMRef) {
				// For example, NewMRef(5, area, offset 2.0) renders as "P#DB5 <area> 2.0".
				return $"P#DB{DBNumber.Value} {Area} {Offset}";
			} else if (IsAny) {
				if (!DBNumber.HasValue) {
					return $"P#{Area} {Offset} {AnyPart.Value.Item1} {AnyPart.Value.Item2}";
				} else {
					return $"P#DB{DBNumber.Value} {Area} {Offset} {AnyPart.Value.Item1} {AnyPart.Value.Item2}";
				}
			}

			return "P#???";
		}
	}
}
