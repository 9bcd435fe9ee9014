/*
 * Checks the access direction of an operand: a direction string is mapped to one of four shared
 * rule instances, and matching rejects only immediate operands whose direction includes writing.
 */
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using System;

namespace AX.MC7plus.Assembler.Checks
{
	internal class DirectionRule : IMatcher
	{
		private readonly Direction direction;

		[Flags]
		public enum Direction
		{
			Undef = 0,
			Read = 1,
			Write = 2,
			ReadWrite = Read | Write
		}

		DirectionRule(Direction dir) {
			direction = dir;
		}

		/// <summary>
		/// Unknown strings yield the Undef rule, which accepts every operand, and equal directions
		/// share one cached instance.
		/// </summary>
		public static DirectionRule GetRule(string dir) {
			switch (ParseDirection(dir)) {
				case Direction.Read:
					return Read;
				case Direction.Write:
					return Write;
				case Direction.ReadWrite:
					return ReadWrite;
				default:
					return Undef;
			}
		}

		static Direction ParseDirection(string p) {
			switch (p) {
				case "r":
					return Direction.Read;
				case "w":
					return Direction.Write;
				case "rw":
				case "wr":
					return Direction.ReadWrite;
				default:
					return Direction.Undef;
			}
		}

		public bool Matches(Operand operand, Statement stmt, Errors errorObject) {
			// Through HasFlag both "w" and "rw" reject immediates, so an immediate under "rw"
			// reports "Invalid ReadWrite access ..." and fails.
			if ((operand is ImmediateOperand) && direction.HasFlag(Direction.Write)) {
				errorObject.SemErr(operand.Line, operand.Col, $"Invalid {direction} access to operand #{operand.Number} '{operand}'.");
				return false;
			}

			return true;
		}

		private static DirectionRule Read { get; } = new DirectionRule(Direction.Read);
		private static DirectionRule ReadWrite { get; } = new DirectionRule(Direction.ReadWrite);
		private static DirectionRule Write { get; } = new DirectionRule(Direction.Write);
		private static DirectionRule Undef { get; } = new DirectionRule(Direction.Undef);
	}
}
