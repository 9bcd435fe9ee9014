/*
 * Compiles MC7+ assembly text into calls on an IMC7plusExchange2 code generator and returns the
 * number of errors. The text is encoded as UTF-8 and parsed into statements and callee-list
 * entries. Each statement is checked by a rule chosen by its operator, then emitted instruction by
 * instruction, and the callee list is passed to an optional delegate. A single Parser.Errors
 * object collects errors across all stages, and its count after parsing and after checking decides
 * whether the next stage runs. Multiplexer forwards every exchange call to two generators in turn,
 * so one pass can feed both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AX.MC7plus.Assembler.Checks;
using AX.MC7plus.Assembler.Mc7Plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.MC7plus.Assembler
{
	/// <summary> Output targets of the assembler for MC7+. </summary>
	public struct AssemblerOutput
	{
		public IMC7plusExchange2 Exchanger { get; set; }

		/// <summary>
		/// Optional. When null, the callee list is still parsed but is never handed out.
		/// </summary>
		public CalleeListConsumer CalleeListConsumer { get; set; }

		/// <summary>
		/// When null, errors go to a StringWriter that nobody reads, so only the returned count
		/// reports them.
		/// </summary>
		public TextWriter ErrorWriter { get; set; }
	}

	public static class Assembler
	{
		/// <summary> The entry function to compile assembly code.
		/// <para>
		/// Throws ArgumentNullException when output is null.
		/// Will throw generic Exception when the compiler has a problem.
		/// </para>
		/// </summary>
		/// <param name="input">Assembly code</param>
		/// <param name="output">Code generator</param>
		/// <param name="errorWriter">Error writer to collect compilation errors, none when null.</param>
		/// <returns>Number of errors.</returns>
		public static int Compile(string input, IMC7plusExchange2 output, TextWriter errorWriter)
        {
			// Checked here because the struct overload passes Exchanger on without a null test of
			// its own.
			if (output == null)
				throw new ArgumentNullException(nameof(output));
			return Compile(input, new AssemblerOutput {
				Exchanger = output,
				ErrorWriter = errorWriter
			});
		}

		/// <summary> The entry function to compile assembly code.
		/// <para>
		/// Throws ArgumentNullException when input is null.
		/// Will throw generic Exception when the compiler has a problem.
		/// </para>
		/// </summary>
		/// <param name="input">Assembly code</param>
		/// <param name="assemblerOutput">Output structure</param>
		/// <returns>Number of errors.</returns>
		public static int Compile(string input, in AssemblerOutput assemblerOutput)
		{
			if (input == null)
				throw new ArgumentNullException(nameof(input));
			var errors = new Parser.Errors { errorStream = assemblerOutput.ErrorWriter ?? new StringWriter() };
			// The scanner reads a stream, so the string is turned into UTF-8 bytes first.
			var (statements, calleeList) = Parse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input)), errors);
			// Parse errors end the run before checking, so the returned count then covers parsing
			// only.
			if (errors.count != 0)
				return errors.count;
			// Any check error stops the run before generation, so the exchanger receives nothing
			// for input that failed parsing or checking.
			CheckStatements(statements, errors);
			if (errors.count != 0)
				return errors.count;
			try
			{
				// Statements are emitted before the callee list, so if emission throws, the
				// consumer is never called.
				CompileStatements(statements, assemblerOutput.Exchanger, errors);
				if (assemblerOutput.CalleeListConsumer != null)
					CompileCalleeList(calleeList, assemblerOutput.CalleeListConsumer);
			}
			catch (Exception ex)
			{
				// The exception becomes a counted error instead of escaping, but any instructions
				// already sent to the exchanger stay sent.
				errors.SemErr("Internal compiler error: " + ex.Message);
			}
			// This can be non-zero even after generation, because unsupported operands are
			// reported while the rest of the statement is still emitted.
			return errors.count;
		}

		/// <summary> Parse the input statements. </summary>
		/// <param name="input">Input statements</param>
		/// <param name="errors">Error collection</param>
		/// <returns>Statements and Callee list entries.</returns>
		private static (IList<Statement>, IList<CalleeListEntry>) Parse(Stream input, Parser.Errors errors)
        {
			// The shared Errors object is put into the parser, so parse errors land in the same
			// count the later stages use.
			var parser = new Parser.Parser(new Parser.Scanner(input)) { errors = errors };
			parser.Parse();
			return (parser.Statements, parser.CalleeListEntries);
		}

		/// <summary> Check the statements, if not correct add errors to the error collection. </summary>
		/// <param name="statements">Statements</param>
		/// <param name="errors">Error collection</param>
		private static void CheckStatements(IEnumerable<Statement> statements, Parser.Errors errors)
		{
			var collection = StatementRuleCollection.Instance;
			foreach (var statement in statements)
			{
				// Rules are looked up by operator. A missing rule is counted as an error for that
				// statement, and checking carries on with the rest.
				var rule = collection.GetRule(statement.Operator);
				if (rule == null)
					errors.SemErr($"Internal compiler error: no rule for mnemonic {statement.Operator}.");
				else
					rule.CheckStatement(statement, errors);
			}
		}

		/// <summary> Compile the statements, using the Exchange2 compiler interface. </summary>
		/// <param name="statements">Statements</param>
		/// <param name="exchange2">Exchange2 interface</param>
		/// <param name="errors">Error collection</param>
		/// <exception cref="SystemException">Issue with code generation</exception>
		private static void CompileStatements(IEnumerable<Statement> statements, IMC7plusExchange2 exchange2,
			Parser.Errors errors)
		{
			foreach (var statement in statements)
			{
				// uid is always 0. Each PlusFlag bit becomes one boolean, in the order the
				// exchange interface expects.
				exchange2.BeginInstruction(
					0, statement.Operator,
					statement.Condition,
					statement.Flags.HasFlag(PlusFlag.F_COND),
					statement.Flags.HasFlag(PlusFlag.F_ENO),
					statement.Flags.HasFlag(PlusFlag.F_STW),
					statement.Flags.HasFlag(PlusFlag.F_WRITE),
					statement.Flags.HasFlag(PlusFlag.F_NOINT),
					statement.Flags.HasFlag(PlusFlag.F_NOT));
				// Operands follow their BeginInstruction call in source order, so they attach to
				// the instruction just begun.
				foreach (var operand in statement.Operands)
				{
					switch (operand)
					{
						case TypeOperand to:
							exchange2.AddType(to.Type);
							break;
						case DBAccess db:
							// The DB number is cast to int for the interface, and offsets are
							// passed in bits.
							exchange2.AddDirectDB(0, db.DBArea, (int)db.DBNumber, db.Offset.OffsetBits);
							break;
						case MemoryAccess ma:
							exchange2.AddDirectArea(0, ma.MemoryArea, ma.Offset.OffsetBits);
							break;
						case PeripheryAccess pa:
							// Periphery and memory operands use the same exchange call and differ
							// only in the area passed.
							exchange2.AddDirectArea(0, pa.PIPArea, pa.Offset.OffsetBits);
							break;
						case NativeAccess na:
							// There are three accepted forms: a direct slot, an indirect access
							// with a constant offset, and an indirect access whose offset is held
							// in another variable slot.
							if (!na.IsIndirectAccess)
								exchange2.AddDirectNative(0, na.Scope, na.Location, na.SlotNumber);
							else if (na is { IsIndirectAccess: true, IndirectOffset: { IsConstant: true } })
							{
								// The constant is read as a ulong and truncated to uint, so
								// 0x1_0000_0004 becomes 4.
								var offset = (uint)na.IndirectOffset.Const.GetValue<ulong>();
								exchange2.AddIndirect(0, na.TypeSafe, na.Granted, na.Scope, na.SlotNumber, offset);
							}
							else if (na is { IsIndirectAccess: true, IndirectOffset: { IsVariable: true } })
							{
								// The offset variable's scope, location and slot number are passed
								// as a second triple after the pointer's scope and slot.
								var variable = na.IndirectOffset.Variable;
								exchange2.AddIndirect(0, na.TypeSafe, na.Granted, na.Scope, na.SlotNumber,
									variable.Scope, variable.Location, variable.SlotNumber);
							}
							else
								errors.SemErr(operand.Line, operand.Col, $"Invalid operand {operand.GetType().Name}.");
							break;
						case ImmediateShortOperand op:
							// A BitSize of 0 marks a type with no short immediate encoding. It is
							// reported as an error, although BeginInstruction for this statement
							// has already gone out.
							if (op.BitSize > 0)
								exchange2.AddImmediate(0, op.Type, op.Value);
							else
								errors.SemErr(operand.Line, operand.Col, $"Immediate type coding not supported: {op.Type}.");
							break;
						// Long immediates are never emitted from here, even though the exchange
						// interface has AddImmediateLong.
						case ImmediateLongOperand _:
							errors.SemErr(operand.Line, operand.Col, "Immediate long coding not yet supported.");
							break;
						case ImmediateRefOperand _:
							errors.SemErr(operand.Line, operand.Col, "Immediate pointer coding not yet supported.");
							break;
						default:
							errors.SemErr(operand.Line, operand.Col, $"Invalid operand {operand.GetType().Name}.");
							break;
					}
				}
			}
		}

		/// <summary> Compile the callee list. </summary>
		/// <param name="calleeList">Callee list</param>
		/// <param name="consumer">Callee list consumer</param>
		private static void CompileCalleeList(IList<CalleeListEntry> calleeList, CalleeListConsumer consumer)
        {
			// The counter is uint because the consumer takes a uint position, and entry i gets
			// position i, so the third entry is passed as 2.
			for (uint i = 0; i < calleeList.Count; ++i)
            {
				var entry = calleeList[(int)i];
				consumer(i, entry.Symbol, entry.BlockType, entry.BlockNumber, entry.Signature);
			}
		}
	}

    /// <summary>
    /// Fans every exchange call out to two generators. Output1 always receives each call first.
    /// </summary>
    internal sealed class Multiplexer : IMC7plusExchange2, IDisposable
    {
        private IMC7plusExchange2 Output1 { get; }
        
        private IMC7plusExchange2 Output2 { get; }

        public Multiplexer(IMC7plusExchange2 output1, IMC7plusExchange2 output2)
        {
            // Both targets are required, since every method forwards to both without a null test.
            Output1 = output1 ?? throw new ArgumentNullException(nameof(output1));
            Output2 = output2 ?? throw new ArgumentNullException(nameof(output2));
        }

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            // If Output1 throws, Output2 does not get this call, and the two targets can drift
            // apart.
            Output1.AddDirectNative(uid, scope, location, nr);
            Output2.AddDirectNative(uid, scope, location, nr);
        }

        public void AddDirectArea(int uid, Area area, uint offset)
        {
            Output1.AddDirectArea(uid, area, offset);
            Output2.AddDirectArea(uid, area, offset);
        }

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            Output1.AddDirectDB(uid, area, dbNr, offset);
            Output2.AddDirectDB(uid, area, dbNr, offset);
        }

        public void AddImmediate(int uid, PlusType type, ulong constant)
        {
            Output1.AddImmediate(uid, type, constant);
            Output2.AddImmediate(uid, type, constant);
        }

        public void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            Output1.AddImmediateLong(uid, type, bytes);
            Output2.AddImmediateLong(uid, type, bytes);
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            Output1.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
            Output2.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            Output1.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
            Output2.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
        }

        public void AddType(PlusType type)
        {
            Output1.AddType(type);
            Output2.AddType(type);
        }

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            Output1.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
            Output2.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }

        /// <summary>
        /// Only targets that implement IDisposable are disposed, Output1 first.
        /// </summary>
        public void Dispose()
        {
            (Output1 as IDisposable)?.Dispose();
            (Output2 as IDisposable)?.Dispose();
        }
    }
}
