/*
 * Describes a native slot access with scope, location and slot number. It can be indexed through
 * an IndirectOffset that may be attached after construction.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Text;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class NativeAccess : Operand
	{
		public bool TypeSafe { get; }
		public bool Granted { get; }
		public Scope Scope { get; }
		public Location Location { get; }
		public uint SlotNumber { get; }
		public IndirectOffset IndirectOffset { get; set; }

		/// <summary>
		/// ParameterRule's CALL exception admits a BLOCK native only while this is false.
		/// </summary>
		public bool IsIndirectAccess => IndirectOffset != null;


		public NativeAccess(int line, int col, int operandNumber, bool typeSafe, bool granted, Scope scope, Location location, uint slotNumber) : base(line, col, operandNumber) {
			TypeSafe = typeSafe;
			Granted = granted;
			Scope = scope;
			Location = location;
			SlotNumber = slotNumber;
		}

		/// <summary>
		/// The width comes from Location alone: BIT gives 1, BYTE 8, WORD 16, DWORD 32, QWORD and
		/// ANY 64, and any other location 0.
		/// </summary>
		public uint BitWidth {
			get {
				switch (Location) {
					case Location.BIT:
						return 1;
					case Location.BYTE:
						return 8;
					case Location.WORD:
						return 16;
					case Location.DWORD:
						return 32;
					case Location.QWORD:
					case Location.ANY:
						return 64;
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// Prefixes appear only when their flags are set, so a granted indirect access renders as
		/// "GRANTED &lt;scope&gt; &lt;location&gt; &lt;slot&gt;[&lt;offset&gt;]".
		/// </summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			if (TypeSafe) sb.Append("TYPE_SAFE ");
			if (Granted) sb.Append("GRANTED ");

			sb.Append(Scope).Append(" ").Append(Location).Append(" ").Append(SlotNumber);

			if (IsIndirectAccess) {
				sb.Append("[").Append(IndirectOffset).Append("]");
			}

			return sb.ToString();
		}
	}
}
