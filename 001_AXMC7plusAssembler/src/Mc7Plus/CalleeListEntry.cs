/*
 * Records one called block with its symbol, block type, optional number and signature bytes.
 */
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Linq;
using AX.MC7plus.Assembler.Parser;

namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal class CalleeListEntry : Syntax
	{
		public CalleeListEntry(int line, int col, string symbol, 
			PlusType blockType, ushort? blockNumber, 
			ImmediateOperand signature) : base(line, col) {
			Symbol = symbol;
			BlockType = blockType;
			BlockNumber = blockNumber;
			SignatureOperand = signature;
		}

		public string Symbol { get; }
		public PlusType BlockType { get; }
		public ushort? BlockNumber { get; }
		private ImmediateOperand SignatureOperand { get; }
		/// <summary>
		/// The array is built on each read: a short immediate gives the 8 bytes of its ulong in
		/// machine byte order, a long immediate gives a copy of its bytes, and any other operand or
		/// null gives an empty array.
		/// </summary>
		public byte[] Signature {
			get {
				switch (SignatureOperand) {
					case ImmediateShortOperand imm:
						return BitConverter.GetBytes(imm.GetValue<ulong>());
					case ImmediateLongOperand lim:
						return lim.Value.ToArray();
					default:
						return Array.Empty<byte>();
				}
			}
		}
	}
}
