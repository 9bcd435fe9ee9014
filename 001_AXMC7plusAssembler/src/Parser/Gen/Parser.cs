/*
 * Recursive-descent parser for MC7plus assembler text. It reads tokens one ahead from the Scanner.
 * An optional PRE_CALLEE_LIST section becomes CalleeListEntry objects, and each statement becomes
 * a Statement holding its operator, condition, flags and operands; both lists keep source order.
 * Keyword token numbers are looked up from the Vocabulary when the type is initialised. They are
 * grouped either as inclusive number ranges (operators, conditions, flags, types, block types) or
 * as sets (areas, native scopes and locations). When a rule hits a syntax error it reports it and
 * returns a default value or null, so parsing always runs on to the end of the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.MC7plus.Assembler.Mc7Plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Range = AX.MC7plus.Assembler.Parser.Literals.Range;

namespace AX.MC7plus.Assembler.Parser {

/*
Grammar (numbers of the "invalid" errors of Errors.cs in brackets):

AssemblerProgram = [ PRE_CALLEE_LIST { CalleeEntry } END_PRE ] { Statement } EOF .
CalleeEntry      = String BlockType(775) [ UNumber_Lit ] [ "," ImmediateConst ] ";" .
Statement        = Operator(778) { ( Condition(779) | Flag(780) ) [ "," ] } [ Operand { "," Operand } ] ";" .
Operand(781)     = Type [ TypedValue ] | DB UNumber_Lit AreaDB(784) "[" Offset(785) "]"
                 | MemoryAreaWithH(786) "[" Offset "]" | PeripheryAccess(782) | Native | ImmediateConst .
PeripheryAccess  = ( PIPI | PIPQ ) UNumber_Lit "[" Offset "]" .
Native           = [ TYPE_SAFE ] [ GRANTED ] ( VIRTUAL | GLOBAL | BLOCK | SYSTEM )(790)
                   ( SLOTBIT | SLOT8 | SLOT16 | SLOT32 | SLOT64 | SLOTREAL | L | BLOCK )(791)
                   UNumber_Lit [ "[" IndirectOffset(792) "]" ] .
IndirectOffset   = ImmediateConst | Native .
ImmediateConst(776) = UNumber_Lit | SNumber_Lit | Float_Lit | UNUMBER_DOT_UNUMBER | "lreal#" Float_Lit | Hex_Lit
                 | Count_Lit | BCD_Lit | BYTE_Lit | WORD_Lit | DWORD_Lit | LWORD_Lit | TIME_Lit | LTIME_Lit
                 | DATE_Lit | TOD_Lit | LTOD_Lit | LDT_Lit | DTL_Lit | DT_Lit | String | TRUE | FALSE
                 | PSharp MemoryRef_Lit | Type TypedValue(777) .
TypedValue       = UNumber_Lit | SNumber_Lit | PSharp MemoryRef_Lit .   (the raw value of the type)
MemoryRef_Lit(787) = DB UNumber_Lit AreaDB Offset [ Type UNumber_Lit ] | Area(788) Offset [ Type UNumber_Lit ]
                 | BitOffset(789) .
MemoryAreaWithH  = AreaIQMP(793) | AreaV(794) | AreaL(795) | AreaH(796) .
Area             = MemoryAreaWithH | AreaDB | AreaBlock(797) .
Mnemonics, conditions, types and flags are the enum members of their names; areas, native scopes and
locations likewise.
*/

internal class Parser {
	/// <summary>
	/// Punctuation and literal kinds have fixed numbers; the Scanner's own constants for the
	/// literal kinds must keep the same values.
	/// </summary>
	public const int _EOF = 0;
	public const int _SEMICOLON = 1;
	public const int _OPEN_BRACKET = 2;
	public const int _CLOSE_BRACKET = 3;
	public const int _COMMA = 4;
	public const int _DOT = 5;
	public const int _UNUMBER_DOT_UNUMBER = 6;
	public const int _UNumber_Lit = 7;
	public const int _SNumber_Lit = 8;
	public const int _Float_Lit = 9;
	public const int _Hex_Lit = 10;
	public const int _Count_Lit = 11;
	public const int _BCD_Lit = 12;
	public const int _BYTE_Lit = 13;
	public const int _WORD_Lit = 14;
	public const int _DWORD_Lit = 15;
	public const int _LWORD_Lit = 16;
	public const int _TIME_Lit = 17;
	public const int _LTIME_Lit = 18;
	public const int _DATE_Lit = 19;
	public const int _TOD_Lit = 20;
	public const int _LTOD_Lit = 21;
	public const int _LDT_Lit = 22;
	public const int _DTL_Lit = 23;
	public const int _DT_Lit = 24;
	public const int _PSharp = 25;
	public const int _String = 26;
	public const int _PRE_CALLEE_LIST = 27;
	public const int _END_PRE = 28;
	public const int maxT = 774;

	/// <summary>
	/// A new syntax error is only reported once at least two tokens have been consumed since the
	/// previous one, which hides the follow-on errors of a single mistake.
	/// </summary>
	const int minErrDist = 2;

	// Keyword numbers and groups, taken from the Vocabulary.
	static int K(string name) { return Vocabulary.Instance.GetTokenNumber(name); }
	static HashSet<int> Set(params string[] names) { return new HashSet<int>(names.Select(K)); }
	/// <summary>
	/// Yields the 64 names prefix0 to prefix63, so H gives H0 through H63.
	/// </summary>
	static IEnumerable<string> Numbered(string prefix) { return Enumerable.Range(0, 64).Select(i => prefix + i); }

	static readonly int _lreal = K("\"lreal#\""), _TRUE = K("TRUE"), _FALSE = K("FALSE"), _DB = K("DB"),
		_TYPE_SAFE = K("TYPE_SAFE"), _GRANTED = K("GRANTED"), _PIPI = K("PIPI"), _PIPQ = K("PIPQ");
	/// <summary>
	/// Each pair is an inclusive first and last token number, so a keyword counts as, say, an
	/// operator exactly when its number lies between those of NOP and GET_ERROR.
	/// </summary>
	static readonly (int, int) operators = (K("NOP"), K("GET_ERROR")), conditions = (K("RLO"), K("NOT_NU")),
		flags = (K("F_COND"), K("F_STW")), types = (K("BYTE"), K("TRIGGER")), blockTypes = (K("BLOCK_OB"), K("BLOCK_SCB"));
	/// <summary>
	/// areaH holds 128 names: H0 to H63 and TsH0 to TsH63.
	/// </summary>
	static readonly HashSet<int> areaIQMP = Set("INPUT", "OUTPUT", "MEMORY", "PERIPHERIEINPUT", "PERIPHERIEOUTPUT", "PERIPHERIE"),
		areaV = Set("V", "TsV"), areaL = Set("L", "TsL"),
		areaH = Set(Numbered("H").Concat(Numbered("TsH")).ToArray()),
		areaDB = Set("DBX", "DIX", "DBa", "DBretain", "DBvolatile"),
		areaBlock = Set("OB_c", "OB_n", "FC_c", "FC_n", "FB_c", "FB_n", "DB_classic", "DB_retain", "DB_volatile", "DB_a"),
		nativeScopes = Set("VIRTUAL", "GLOBAL", "BLOCK", "SYSTEM"),
		nativeLocations = Set("SLOTBIT", "SLOT8", "SLOT16", "SLOT32", "SLOT64", "SLOTREAL", "L", "BLOCK");

	public Scanner scanner;
	public Errors errors;

	public Token t;    // last recognized token
	public Token la;   // lookahead token
	/// <summary>
	/// Starts at minErrDist so the very first error is reported.
	/// </summary>
	int errDist = minErrDist;

	/// <summary>
	/// Stays null until Parse creates it.
	/// </summary>
	Literals literals;

	/// <summary> The statements in source order. </summary>
	public IList<Statement> Statements { get; } = new List<Statement>();

	/// <summary> The entries of the PRE_CALLEE_LIST section; empty without one. </summary>
	public IList<CalleeListEntry> CalleeListEntries { get; } = new List<CalleeListEntry>();

	public Parser(Scanner scanner) {
		this.scanner = scanner;
		errors = new Errors();
	}

	/// <summary>
	/// Reports at the lookahead's position and resets the distance, so the next error is shown only
	/// after two further Get calls.
	/// </summary>
	void SynErr (int n) {
		if (errDist >= minErrDist) errors.SynErr(la.line, la.col, n);
		errDist = 0;
	}

	void Get () {
		t = la;
		la = scanner.Scan();
		++errDist;
	}

	/// <summary>
	/// On a mismatch the token is not consumed and t keeps the previous token, which callers such
	/// as UNumber check.
	/// </summary>
	void Expect (int n) {
		if (la.kind==n) Get(); else { SynErr(n); }
	}

	/// <summary> After a syntax error, skips to the end of the statement or entry. </summary>
	void ExpectSemicolon () {
		// This resynchronises on a missing semicolon: it reports once, skips to the next semicolon
		// or EOF and consumes that semicolon. Because of this, every Statement call makes progress
		// and the statement loop ends even on garbage.
		if (la.kind == _SEMICOLON) { Get(); return; }
		SynErr(_SEMICOLON);
		while (la.kind != _SEMICOLON && la.kind != _EOF) Get();
		if (la.kind == _SEMICOLON) Get();
	}

	/// <summary>
	/// Both bounds are inclusive.
	/// </summary>
	static bool In((int, int) range, int kind) { return kind >= range.Item1 && kind <= range.Item2; }

	/// <summary>
	/// Enum.Parse matches the token text case-sensitively against member names and throws if none
	/// matches, so keyword text must equal the enum member name.
	/// </summary>
	static TEnum Parse<TEnum>(Token token) where TEnum : struct { return Enum.Parse<TEnum>(token.val); }

	/// <summary> Reads an expected unsigned number, or gives 0 after a syntax error. </summary>
	ulong UNumber((ulong, ulong) range) {
		Expect(_UNumber_Lit);
		// UNumber checks t.kind because Expect does not advance on a mismatch.
		return t.kind == _UNumber_Lit ? literals.UnsignedNumber(t, range) : 0;
	}

	bool IsMemoryAreaWithH(int kind) {
		return areaIQMP.Contains(kind) || areaV.Contains(kind) || areaL.Contains(kind) || areaH.Contains(kind);
	}

	bool IsNative(int kind) { return kind == _TYPE_SAFE || kind == _GRANTED || nativeScopes.Contains(kind); }

	bool IsImmediate(int kind) {
		// Kinds 6 to 26 are contiguous, so this range covers every literal kind, including P# and
		// strings. A type keyword also counts, because it can start a typed value.
		return kind >= _UNUMBER_DOT_UNUMBER && kind <= _String || kind == _lreal || kind == _TRUE || kind == _FALSE || In(types, kind);
	}

	bool IsOperand(int kind) {
		return IsImmediate(kind) || kind == _DB || IsMemoryAreaWithH(kind) || kind == _PIPI || kind == _PIPQ || IsNative(kind);
	}

	bool IsTypedValue(int kind) { return kind == _UNumber_Lit || kind == _SNumber_Lit || kind == _PSharp; }

	/// <summary>
	/// The callee list is optional, and each entry starts with a string; the first non-string ends
	/// the list and must be END_PRE. Statements then follow until EOF.
	/// </summary>
	void AssemblerProgram() {
		if (la.kind == _PRE_CALLEE_LIST) {
			Get();
			while (la.kind == _String) CalleeEntry();
			Expect(_END_PRE);
		}
		while (la.kind != _EOF) Statement();
	}

	void CalleeEntry() {
		// The position is taken before the string, so the entry and its signature operand both
		// carry the entry's start.
		int line = la.line, col = la.col;
		Expect(_String);
		string symbol = literals.Text(t);
		PlusType blockType = BlockType();
		ushort? blockNumber = null;
		// The block number is optional and stays null when no unsigned number follows the block
		// type.
		if (la.kind == _UNumber_Lit) blockNumber = (ushort)UNumber(Range.BlockNumber);
		ImmediateOperand signature = null;
		if (la.kind == _COMMA) {
			Get();
			// The signature is parsed as an immediate constant numbered as operand 1.
			signature = ImmediateConst(line, col, 1);
		}
		ExpectSemicolon();
		// The entry is added even when parts of it failed, holding default values for those parts.
		CalleeListEntries.Add(new CalleeListEntry(line, col, symbol, blockType, blockNumber, signature));
	}

	PlusType BlockType() {
		// On error no token is consumed and default(PlusType) is returned.
		if (In(blockTypes, la.kind)) { Get(); return Parse<PlusType>(t); }
		SynErr(775);
		return default;
	}

	void Statement() {
		// The statement takes the position of its operator token.
		var statement = new Statement(la.line, la.col);
		statement.Operator = Operator();
		// Conditions and flags may come in any order, each with an optional comma after it. A
		// later condition replaces an earlier one, while flags accumulate by bitwise OR.
		while (In(conditions, la.kind) || In(flags, la.kind)) {
			if (In(conditions, la.kind)) statement.Condition = Condition();
			else statement.Flags |= Flag();
			if (la.kind == _COMMA) Get();
		}
		// Operands are read only when the next token can start one; "NOP;" has none.
		if (IsOperand(la.kind)) {
			AddOperand(statement);
			while (la.kind == _COMMA) {
				Get();
				AddOperand(statement);
			}
		}
		ExpectSemicolon();
		Statements.Add(statement);
	}

	void AddOperand(Statement statement) {
		// Operands are numbered from 1. A failed operand is not added, so the operand after it
		// reuses its number; in "X 5, ?, 7" the 7 is numbered 2.
		var operand = Operand(statement.Operands.Count + 1);
		if (operand != null) statement.Operands.Add(operand);
	}

	PlusOperator Operator() {
		if (In(operators, la.kind)) { Get(); return Parse<PlusOperator>(t); }
		SynErr(778);
		return default;
	}

	PlusCondition Condition() {
		if (In(conditions, la.kind)) { Get(); return Parse<PlusCondition>(t); }
		SynErr(779);
		return default;
	}

	PlusFlag Flag() {
		if (In(flags, la.kind)) { Get(); return Parse<PlusFlag>(t); }
		SynErr(780);
		return default;
	}

	Operand Operand(int number) {
		int line = la.line, col = la.col;
		// Type keywords are checked first because IsImmediate also accepts them. A type followed
		// by a typed value becomes an immediate, and a bare type becomes a TypeOperand.
		if (In(types, la.kind)) {
			PlusType type = Type();
			return IsTypedValue(la.kind) ? TypedValue(line, col, number, type) : new TypeOperand(line, col, number, type);
		}
		if (la.kind == _DB) {
			// DB takes a block number, a DB area and a bracketed offset; the Scanner splits "DB5"
			// into DB and 5.
			Get();
			uint db = (uint)UNumber(Range.BlockNumber);
			PlusArea area = AreaDB();
			return new DBAccess(line, col, number, area, db, BracketOffset());
		}
		if (IsMemoryAreaWithH(la.kind)) {
			PlusArea area = MemoryAreaWithH();
			return new MemoryAccess(line, col, number, area, BracketOffset());
		}
		// The periphery and native forms read their own position.
		if (la.kind == _PIPI || la.kind == _PIPQ) return PeripheryAccess(number);
		if (IsNative(la.kind)) return Native(number);
		if (IsImmediate(la.kind)) return ImmediateConst(line, col, number);
		SynErr(781);
		return null;
	}

	Operand PeripheryAccess(int number) {
		int line = la.line, col = la.col;
		PlusArea area = default;
		// The area comes straight from the PIPI or PIPQ keyword.
		if (la.kind == _PIPI || la.kind == _PIPQ) { Get(); area = Parse<PlusArea>(t); }
		else SynErr(782);
		uint pipNumber = (uint)UNumber(Range.DWord);
		return new PeripheryAccess(line, col, number, area, pipNumber, BracketOffset());
	}

	PlusType Type() {
		if (In(types, la.kind)) { Get(); return Parse<PlusType>(t); }
		SynErr(783);
		return default;
	}

	Offset BracketOffset() {
		// A missing bracket is reported but nothing is skipped.
		Expect(_OPEN_BRACKET);
		Offset offset = Offset();
		Expect(_CLOSE_BRACKET);
		return offset;
	}

	Offset Offset() {
		// "4.3" becomes a bit address via Literals, while a plain number is a byte offset with bit
		// 0.
		if (la.kind == _UNUMBER_DOT_UNUMBER) { Get(); return literals.BitAddress(t); }
		if (la.kind == _UNumber_Lit) { Get(); return new Offset((uint)literals.UnsignedNumber(t, Range.Offset), 0); }
		SynErr(785);
		return default;
	}

	Offset BitOffset() {
		if (la.kind == _UNUMBER_DOT_UNUMBER) { Get(); return literals.BitAddress(t); }
		// Unlike Offset, a plain number here is checked against Range.DWord and passed to the
		// one-argument Offset constructor.
		if (la.kind == _UNumber_Lit) { Get(); return new Offset((uint)literals.UnsignedNumber(t, Range.DWord)); }
		SynErr(789);
		return default;
	}

	NativeAccess Native(int number) {
		int line = la.line, col = la.col;
		bool typeSafe = false, granted = false;
		// TYPE_SAFE and GRANTED are optional and accepted only in this order. BLOCK is both a
		// scope and a location, so its position decides which one it is.
		if (la.kind == _TYPE_SAFE) { Get(); typeSafe = true; }
		if (la.kind == _GRANTED) { Get(); granted = true; }
		Scope scope = default;
		if (nativeScopes.Contains(la.kind)) { Get(); scope = Parse<Scope>(t); }
		else SynErr(790);
		Location location = default;
		if (nativeLocations.Contains(la.kind)) { Get(); location = Parse<Location>(t); }
		else SynErr(791);
		uint slot = (uint)UNumber(Range.DWord);
		var native = new NativeAccess(line, col, number, typeSafe, granted, scope, location, slot);
		// The optional bracketed indirect offset may itself be native, which recurses into Native.
		if (la.kind == _OPEN_BRACKET) {
			Get();
			native.IndirectOffset = IndirectOffset(number);
			Expect(_CLOSE_BRACKET);
		}
		return native;
	}

	IndirectOffset IndirectOffset(int number) {
		// Immediates are tried before native access, and each uses the lookahead's position.
		if (IsImmediate(la.kind)) return Mc7Plus.IndirectOffset.NewConst(ImmediateConst(la.line, la.col, number));
		if (IsNative(la.kind)) return Mc7Plus.IndirectOffset.NewVariable(Native(number));
		SynErr(792);
		return null;
	}

	ImmediateOperand ImmediateConst(int line, int col, int number) {
		// These local helpers capture line, col and number. Long copies the bytes into the
		// operand's Value list.
		ImmediateOperand Short(PlusType type, ulong value) { return new ImmediateShortOperand(line, col, number, type, value); }
		ImmediateOperand Long(PlusType type, byte[] value) {
			var immediate = new ImmediateLongOperand(line, col, number, type);
			foreach (var b in value) immediate.Value.Add(b);
			return immediate;
		}
		int kind = la.kind;
		if (In(types, kind)) {
			PlusType type = Type();
			// Reached from callee signatures and indirect offsets; here a type must be followed by
			// a typed value.
			if (IsTypedValue(la.kind)) return TypedValue(line, col, number, type);
			SynErr(777);
			return null;
		}
		if (kind == _lreal) {
			Get();
			// lreal# accepts a dotted number, a signed number or a float; the Scanner makes "-1.5"
			// a float. If none follows, t is still the lreal# token and the value is 0.
			if (la.kind == _UNUMBER_DOT_UNUMBER || la.kind == _SNumber_Lit) Get(); else Expect(_Float_Lit);
			return Short(PlusType.LREAL, t.kind == _lreal ? 0 : literals.Float(t, Range.LReal, false));
		}
		if (kind == _PSharp) {
			Get();
			var reference = MemoryRef_Lit();
			// The type follows the shape of the reference: a plain offset gives OFFSET, an area
			// reference AREF, a DB reference MREF, and one with a trailing type and count ANY.
			var type = reference.IsOffset ? PlusType.OFFSET : reference.IsARef ? PlusType.AREF : reference.IsMRef ? PlusType.MREF : PlusType.ANY;
			return new ImmediateRefOperand(line, col, number, type, reference);
		}
		// Types, lreal# and P# have been handled above, so the switch below sees only the
		// remaining literal kinds.
		if (!IsImmediate(kind)) {
			SynErr(776);
			return null;
		}
		Get();
		switch (kind) {
			case _UNumber_Lit: return Short(PlusType.ULINT, literals.UnsignedNumber(t, Range.ULint));
			// Signed numbers become LINT, with the value cast to ulong for storage.
			case _SNumber_Lit: return Short(PlusType.LINT, (ulong)literals.SignedNumber(t, Range.LInt));
			case _Float_Lit:
			// A dotted number such as 1.5 becomes REAL, just like a float literal.
			case _UNUMBER_DOT_UNUMBER: return Short(PlusType.REAL, literals.Float(t, Range.Real, true));
			case _Hex_Lit: return Short(PlusType.LWORD, literals.BitString(t, Range.LWord));
			case _Count_Lit: return Short(PlusType.COUNTER, literals.Counter(t, Range.Counter));
			case _BCD_Lit:
				ulong bcd = literals.Bcd(t, Range.LWord);
				// The narrowest BCD type holding the returned value is chosen: 0x1234 exceeds 0xFF
				// but not 0xFFFF, so it becomes BCD16.
				return Short(bcd <= 0xFF ? PlusType.BCD8 : bcd <= 0xFFFF ? PlusType.BCD16 : bcd <= 0xFFFFFFFF ? PlusType.BCD32 : PlusType.BCD64, bcd);
			case _BYTE_Lit: return Short(PlusType.BYTE, literals.BitString(t, Range.Byte));
			case _WORD_Lit: return Short(PlusType.WORD, literals.BitString(t, Range.Word));
			case _DWORD_Lit: return Short(PlusType.DWORD, literals.BitString(t, Range.DWord));
			case _LWORD_Lit: return Short(PlusType.LWORD, literals.BitString(t, Range.LWord));
			case _TIME_Lit:
				// S5T# and S5TIME# literals become S5TIME. They share the TIME token, range and
				// conversion.
				bool s5 = t.val.StartsWith("S5T", StringComparison.OrdinalIgnoreCase);
				return Short(s5 ? PlusType.S5TIME : PlusType.TIME, literals.Duration(t, Range.Time, false));
			case _LTIME_Lit: return Short(PlusType.LTIME, literals.Duration(t, Range.LTime, true));
			case _DATE_Lit: return Short(PlusType.DATE, literals.Date(t, Range.Date));
			case _TOD_Lit: return Short(PlusType.TOD, literals.PointInTime(t, Range.TOD, false));
			case _LTOD_Lit: return Short(PlusType.LTOD, literals.PointInTime(t, Range.LTOD, true));
			case _LDT_Lit: return Short(PlusType.LDT, literals.LDateAndTime(t, Range.LDT));
			case _DT_Lit: return Short(PlusType.DT, literals.DateAndTime(t));
			case _DTL_Lit: return Long(PlusType.DTL, literals.DateAndTimeLong(t));
			case _String: return Long(PlusType.STRING, literals.Latin1String(t));
			// Only TRUE and FALSE reach the default case, since every other immediate kind is
			// handled above.
			default: return Short(PlusType.BOOL, literals.Bool(t));
		}
	}

	/// <summary>
	/// The type comes from the preceding keyword. The raw value is checked only against the ULINT
	/// or LINT range, not against that type.
	/// </summary>
	ImmediateOperand TypedValue(int line, int col, int number, PlusType type) {
		if (la.kind == _PSharp) {
			Get();
			return new ImmediateRefOperand(line, col, number, type, MemoryRef_Lit());
		}
		// Callers call this only when IsTypedValue holds, so this Get consumes the number.
		Get();
		ulong value = t.kind == _UNumber_Lit ? literals.UnsignedNumber(t, Range.ULint) : (ulong)literals.SignedNumber(t, Range.LInt);
		return new ImmediateShortOperand(line, col, number, type, value);
	}

	Ref MemoryRef_Lit() {
		// "P#DB5 DBX 0.0 BYTE 10" yields an ANY reference with DB 5 and count 10; without the type
		// and count it is an MRef.
		if (la.kind == _DB) {
			Get();
			uint db = (uint)UNumber(Range.BlockNumber);
			PlusArea area = AreaDB();
			Offset offset = Offset();
			return In(types, la.kind) ? Ref.NewAny(db, area, offset, AnyPart()) : Ref.NewMRef(db, area, offset);
		}
		if (IsMemoryAreaWithH(la.kind) || areaDB.Contains(la.kind) || areaBlock.Contains(la.kind)) {
			PlusArea area = Area();
			Offset offset = Offset();
			// An area reference without a DB gives an ANY with a null DB number, or an ARef.
			return In(types, la.kind) ? Ref.NewAny(null, area, offset, AnyPart()) : Ref.NewARef(area, offset);
		}
		if (la.kind == _UNUMBER_DOT_UNUMBER || la.kind == _UNumber_Lit) return Ref.NewOffset(BitOffset());
		SynErr(787);
		// After an error an offset reference is still returned, so callers never get null.
		return Ref.NewOffset(default);
	}

	(PlusType, uint) AnyPart() {
		// The trailing type and element count of an ANY reference.
		PlusType type = Type();
		return (type, (uint)UNumber(Range.DWord));
	}

	PlusArea Area() {
		// The groups are tried in the order of the grammar's Area rule.
		if (IsMemoryAreaWithH(la.kind)) return MemoryAreaWithH();
		if (areaDB.Contains(la.kind)) return AreaDB();
		if (areaBlock.Contains(la.kind)) return AreaOf(areaBlock, 797);
		SynErr(788);
		return default;
	}

	PlusArea AreaDB() { return AreaOf(areaDB, 784); }

	PlusArea MemoryAreaWithH() {
		if (areaIQMP.Contains(la.kind)) return AreaOf(areaIQMP, 793);
		if (areaV.Contains(la.kind)) return AreaOf(areaV, 794);
		if (areaL.Contains(la.kind)) return AreaOf(areaL, 795);
		if (areaH.Contains(la.kind)) return AreaOf(areaH, 796);
		SynErr(786);
		return default;
	}

	/// <summary> One of the area groups AreaDB, AreaIQMP, AreaV, AreaL, AreaH and AreaBlock. </summary>
	PlusArea AreaOf(HashSet<int> group, int error) {
		// The token is consumed only if it belongs to the group; otherwise the group's own error
		// number is reported.
		if (group.Contains(la.kind)) { Get(); return Parse<PlusArea>(t); }
		SynErr(error);
		return default;
	}

	public void Parse() {
		// Created here, because errors is set after the constructor.
		literals = new Literals(errors);
		// A dummy lookahead lets the first Get shift it into t and read the real first token.
		la = new Token { val = "" };
		Get();
		AssemblerProgram();
		Expect(_EOF);
	}

} // end Parser
}
