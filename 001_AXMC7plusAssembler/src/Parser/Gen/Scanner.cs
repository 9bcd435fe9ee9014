using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AX.MC7plus.Assembler.Parser {

/// <summary>
/// One scanned token. Lines and columns start at 1; pos is the character index in the text.
/// </summary>
public class Token {
	public int kind;    // token kind, the number of the token in Errors.cs
	public int pos;     // token position in the source text (starting at 0)
	public int col;     // token column (starting at 1)
	public int line;    // token line (starting at 1)
	public string val;  // token value
}

/// <summary>
/// Splits assembler text into the tokens of Errors.cs. Keywords are the token names (_T reads T,
/// _ANY reads ANY) and get their numbers from the Vocabulary. A keyword directly followed by
/// digits that is no keyword itself (DB5, PIPI4) is split into the keyword and a number.
/// Anything else that is no token comes out as noSym.
/// </summary>
public class Scanner {
	const char EOL = '\n';
	const int eofSym = 0;
	const int noSym = 774;

	const int _UNUMBER_DOT_UNUMBER = 6, _UNumber_Lit = 7, _SNumber_Lit = 8, _Float_Lit = 9, _Hex_Lit = 10,
		_Count_Lit = 11, _BCD_Lit = 12, _BYTE_Lit = 13, _WORD_Lit = 14, _DWORD_Lit = 15, _LWORD_Lit = 16,
		_TIME_Lit = 17, _LTIME_Lit = 18, _DATE_Lit = 19, _TOD_Lit = 20, _LTOD_Lit = 21, _LDT_Lit = 22,
		_DTL_Lit = 23, _DT_Lit = 24, _PSharp = 25, _String = 26, _lreal = 773;

	/// <summary> Keyword text to token number, built once from the Vocabulary. </summary>
	static readonly Dictionary<string, int> keywords = BuildKeywords();

	/// <summary> Literal prefix before '#' (upper case) to the literal's token number. </summary>
	static readonly Dictionary<string, int> prefixes = new Dictionary<string, int> {
		["B"] = _BYTE_Lit, ["BYTE"] = _BYTE_Lit, ["W"] = _WORD_Lit, ["WORD"] = _WORD_Lit,
		["DW"] = _DWORD_Lit, ["DWORD"] = _DWORD_Lit, ["LW"] = _LWORD_Lit, ["LWORD"] = _LWORD_Lit,
		["T"] = _TIME_Lit, ["TIME"] = _TIME_Lit, ["S5T"] = _TIME_Lit, ["S5TIME"] = _TIME_Lit,
		["LT"] = _LTIME_Lit, ["LTIME"] = _LTIME_Lit, ["D"] = _DATE_Lit, ["DATE"] = _DATE_Lit,
		["TOD"] = _TOD_Lit, ["TIME_OF_DAY"] = _TOD_Lit, ["LTOD"] = _LTOD_Lit, ["LTIME_OF_DAY"] = _LTOD_Lit,
		["LDT"] = _LDT_Lit, ["LDATE_AND_TIME"] = _LDT_Lit, ["DTL"] = _DTL_Lit,
		["DT"] = _DT_Lit, ["DATE_AND_TIME"] = _DT_Lit, ["C"] = _Count_Lit, ["BCD"] = _BCD_Lit,
	};

	readonly string text;
	int pos;      // position of the current character
	int line = 1; // line of the current character
	int lineStart; // position of the first character of the current line

	public Scanner (Stream s) {
		// The stream is read as UTF-8 unless it starts with another byte order mark.
		using (var reader = new StreamReader(s, Encoding.UTF8, true)) text = reader.ReadToEnd();
	}

	static Dictionary<string, int> BuildKeywords() {
		var result = new Dictionary<string, int>();
		var vocabulary = Vocabulary.Instance;
		int first = vocabulary.GetTokenNumber("PRE_CALLEE_LIST"), last = vocabulary.GetTokenNumber("TRIGGER");
		foreach (var token in vocabulary.Tokens)
			if (token.Number >= first && token.Number <= last)
				result[token.GrammarName.TrimStart('_')] = token.Number;
		return result;
	}

	char Ch(int p) { return p < text.Length ? text[p] : '\0'; }

	static bool IsLetter(char c) { return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '_'; }

	static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

	void SkipDigits() { while (IsDigit(Ch(pos)) || Ch(pos) == '_') pos++; }

	/// <summary> Reads an exponent (e.g. E-12) if one follows; returns whether it did. </summary>
	bool Exponent() {
		int p = pos;
		if (Ch(p) != 'e' && Ch(p) != 'E') return false;
		p++;
		if (Ch(p) == '+' || Ch(p) == '-') p++;
		if (!IsDigit(Ch(p))) return false;
		pos = p;
		SkipDigits();
		return true;
	}

	/// <summary> Reads digits with an optional fraction and exponent; the sign is already read. </summary>
	int Number(bool signed) {
		SkipDigits();
		if (!signed && Ch(pos) == '#') {
			pos++;
			while (Uri.IsHexDigit(Ch(pos)) || Ch(pos) == '_') pos++;
			return _Hex_Lit;
		}
		bool fraction = false;
		if (Ch(pos) == '.' && IsDigit(Ch(pos + 1))) {
			pos++;
			SkipDigits();
			fraction = true;
		}
		if (Exponent() || fraction && signed) return _Float_Lit;
		if (fraction) return _UNUMBER_DOT_UNUMBER;
		return signed ? _SNumber_Lit : _UNumber_Lit;
	}

	int Word(int start) {
		while (IsLetter(Ch(pos)) || IsDigit(Ch(pos))) pos++;
		string word = text.Substring(start, pos - start);
		if (Ch(pos) == '#') {
			pos++;
			if (word == "P") return _PSharp;
			if (word == "lreal") return _lreal;
			// The literal's text runs on over everything its helpers in Literals read.
			while (IsLetter(Ch(pos)) || IsDigit(Ch(pos)) || "#.:+-".IndexOf(Ch(pos)) >= 0) pos++;
			return prefixes.TryGetValue(word.ToUpperInvariant(), out int literal) ? literal : noSym;
		}
		if (keywords.TryGetValue(word, out int kind)) return kind;
		int digits = word.Length;
		while (IsDigit(word[digits - 1])) digits--;
		if (digits < word.Length && keywords.TryGetValue(word.Substring(0, digits), out kind)) {
			pos = start + digits;
			return kind;
		}
		return noSym;
	}

	int ScanString() {
		for (;;) {
			char c = Ch(pos);
			if (c == '\0' && pos >= text.Length || c == EOL) return noSym;
			pos++;
			if (c == '\'') {
				if (Ch(pos) != '\'') return _String;
				pos++;
			}
		}
	}

	public Token Scan () {
		while (pos < text.Length && char.IsWhiteSpace(text[pos])) {
			if (text[pos] == EOL) { line++; lineStart = pos + 1; }
			pos++;
		}
		var t = new Token { pos = pos, line = line, col = pos - lineStart + 1 };
		if (pos >= text.Length) {
			t.kind = eofSym;
			t.val = "";
			return t;
		}
		char ch = text[pos++];
		if (IsLetter(ch)) t.kind = Word(t.pos);
		else if (IsDigit(ch)) t.kind = Number(false);
		else if ((ch == '+' || ch == '-') && IsDigit(Ch(pos))) t.kind = Number(true);
		else switch (ch) {
			case ';': t.kind = Parser._SEMICOLON; break;
			case '[': t.kind = Parser._OPEN_BRACKET; break;
			case ']': t.kind = Parser._CLOSE_BRACKET; break;
			case ',': t.kind = Parser._COMMA; break;
			case '.': t.kind = Parser._DOT; break;
			case '\'': t.kind = ScanString(); break;
			default: t.kind = noSym; break;
		}
		t.val = text.Substring(t.pos, pos - t.pos);
		return t;
	}

} // end Scanner
}
