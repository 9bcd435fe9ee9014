/*
 * Models constant operands: the abstract base keeps the operand type and hands out the value
 * through GetValue, and the three subclasses carry a ulong, a Ref or a growable byte list.
 */
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal abstract class ImmediateOperand : Operand
	{
		/// <summary>
		/// The value is cast through object, so T must be the stored type or a base of it:
		/// GetValue&lt;ulong&gt; on a short immediate works, while GetValue&lt;uint&gt; throws
		/// InvalidCastException.
		/// </summary>
		public abstract T GetValue<T>();

		protected ImmediateOperand(int line, int col, int operandNumber, PlusType type) : base(line, col, operandNumber) {
			Type = type;
		}

		public PlusType Type { get; }
		public override string ToString() {
			return string.Format("{0} {1}", Type, GetValue<object>());
		}
	}

	internal class ImmediateShortOperand : ImmediateOperand
	{
		public ImmediateShortOperand(int line, int col, int operandNumber, PlusType type, UInt64 value) : base(line, col, operandNumber, type) {
			Value = value;
		}

		public ulong Value { get; }
		public uint BitSize { get { BitWidth.WidthOfType.TryGetValue(Type, out var res); return res; } }
		public override T GetValue<T>() {
			return (T)(object)Value;
		}
	}

	internal class ImmediateRefOperand : ImmediateOperand
	{
		public ImmediateRefOperand(int line, int col, int operandNumber, PlusType type, Ref @ref) : base(line, col, operandNumber, type) {
			Value = @ref;
		}

		public Ref Value { get; }

		public override T GetValue<T>() {
			return (T)(object)Value;
		}
	}

	internal class ImmediateLongOperand : ImmediateOperand
	{
		public ImmediateLongOperand(int line, int col, int operandNumber, PlusType type) : base(line, col, operandNumber, type)
		{
			// The list starts empty, and bytes can be appended through Value, which exposes the
			// live list.
			Value = new List<byte>();
		}

		public IList<byte> Value { get; }

		public override T GetValue<T>() {
			return (T)(object)Value;
		}

		public override string ToString() {
			// Bytes print in hex without padding, so 0x0A and 0xFF appear as "A FF".
			return string.Format("IMM LONG {0} {1}", Type, string.Join(" ", Value.Select(b => b.ToString("X"))));
		}
	}
}
