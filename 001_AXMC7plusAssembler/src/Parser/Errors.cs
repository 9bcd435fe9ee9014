#pragma warning disable 162
using System;
using List  = System.Collections.Generic.List<object>;

using System.IO;
using System.Collections.Generic;
using AX.MC7plus.Assembler;
using Siemens.Simatic.Lang;
namespace AX.MC7plus.Assembler.Parser {
/// <summary>
/// Holds the error state for whoever reports into it. The counter, the writer and the message
/// layout are public fields read by every method below, so changing one of them changes all later
/// output. Each reporting method is virtual. An override that does not call the base version takes
/// over both the writing and, for the error methods, the counting. Anything that reads count
/// afterwards then depends on the override incrementing it itself.
/// </summary>
public class Errors {
	/// <summary>
	/// Starts at zero and rises by exactly one per SynErr or SemErr call, whatever the code or
	/// text. Warning calls leave it unchanged. Nothing in this class resets it, so reusing one
	/// instance across several inputs adds up their totals unless the field is set back to zero by
	/// hand.
	/// </summary>
	public int count = 0;                                    // number of errors detected
	/// <summary>
	/// Takes whatever Console.Out refers to when the instance is created, and can be replaced by
	/// any TextWriter, for example a StringWriter to collect messages in memory. Every method here
	/// calls WriteLine on it directly, so it must not be null when a message is reported. If it is
	/// null, that call throws before count is touched.
	/// </summary>
	public System.IO.TextWriter errorStream = Console.Out;   // error messages go to this stream
	public string errMsgFormat = "-- line {0} col {1}: {2}"; // 0=line, 1=column, 2=text

	/// <summary>
	/// Reports a syntax error by code: n picks a fixed message through the switch. line and col are
	/// written exactly as given, with no range check, so zero or negative positions are printed
	/// unchanged. After writing, count rises by one, so every syntax error is counted, even one
	/// whose code has no message of its own.
	/// </summary>
	public virtual void SynErr (int line, int col, int n) {
		// Assigned on every path of the switch, including default, so it always holds text by the
		// time WriteLine runs.
		string s;
		// Codes 0 to 774 produce messages ending in expected, each naming one token. Codes 775 to
		// 797 produce messages of the form invalid X. Every other value, including any negative
		// number, reaches the default branch.
		switch (n) {
// Code 0 is the lowest message code. Numbering runs without gaps from here to 797, so each integer
// in that range has exactly one case.
case 0: s = "EOF expected"; break;
// Codes 1 to 5 name punctuation tokens. A missing semicolon, for instance, is reported with n = 1
// and prints SEMICOLON expected.
case 1: s = "SEMICOLON expected"; break;
case 2: s = "OPEN_BRACKET expected"; break;
case 3: s = "CLOSE_BRACKET expected"; break;
case 4: s = "COMMA expected"; break;
case 5: s = "DOT expected"; break;
// Codes 6 to 26 name literal and string token kinds, from UNUMBER_DOT_UNUMBER through String. They
// come before all of the mnemonic codes.
case 6: s = "UNUMBER_DOT_UNUMBER expected"; break;
case 7: s = "UNumber_Lit expected"; break;
case 8: s = "SNumber_Lit expected"; break;
case 9: s = "Float_Lit expected"; break;
case 10: s = "Hex_Lit expected"; break;
case 11: s = "Count_Lit expected"; break;
case 12: s = "BCD_Lit expected"; break;
case 13: s = "BYTE_Lit expected"; break;
case 14: s = "WORD_Lit expected"; break;
case 15: s = "DWORD_Lit expected"; break;
case 16: s = "LWORD_Lit expected"; break;
case 17: s = "TIME_Lit expected"; break;
case 18: s = "LTIME_Lit expected"; break;
case 19: s = "DATE_Lit expected"; break;
case 20: s = "TOD_Lit expected"; break;
case 21: s = "LTOD_Lit expected"; break;
case 22: s = "LDT_Lit expected"; break;
case 23: s = "DTL_Lit expected"; break;
case 24: s = "DT_Lit expected"; break;
case 25: s = "PSharp expected"; break;
case 26: s = "String expected"; break;
case 27: s = "PRE_CALLEE_LIST expected"; break;
case 28: s = "END_PRE expected"; break;
// From code 29 onward the messages name instruction mnemonics, grouped in families that share a
// stem and differ by prefix. LD_, LDN_, A_, AN_, O_, ON_, X_ and XN_ appear in that order at 30 to
// 37. The same eight-prefix order repeats for TIMER (143 to 150), COUNTER (160 to 167), Q (182 to
// 189), OK (253 to 260), IN (261 to 268) and BBOOL (342 to 349).
case 29: s = "NOP expected"; break;
case 30: s = "LD_BOOL expected"; break;
case 31: s = "LDN_BOOL expected"; break;
case 32: s = "A_BOOL expected"; break;
case 33: s = "AN_BOOL expected"; break;
case 34: s = "O_BOOL expected"; break;
case 35: s = "ON_BOOL expected"; break;
case 36: s = "X_BOOL expected"; break;
case 37: s = "XN_BOOL expected"; break;
case 38: s = "NOT expected"; break;
case 39: s = "SET_RLO expected"; break;
case 40: s = "SET expected"; break;
case 41: s = "CLR_RLO expected"; break;
case 42: s = "CLR expected"; break;
case 43: s = "ST expected"; break;
case 44: s = "ST_BLOCK expected"; break;
case 45: s = "STN expected"; break;
case 46: s = "STN_BLOCK expected"; break;
case 47: s = "S_BOOL expected"; break;
case 48: s = "R_BOOL expected"; break;
case 49: s = "ST_LD expected"; break;
case 50: s = "A_ST expected"; break;
case 51: s = "A_ST_LD expected"; break;
case 52: s = "FP expected"; break;
case 53: s = "FN expected"; break;
// Codes 54 to 69 pair each prefix with its N form, FP before FN: LD_FP, LDN_FP, LD_FN, LDN_FN,
// then the same for A, O and X. The _BBOOL variants at 363 to 378 follow exactly the same order.
case 54: s = "LD_FP expected"; break;
case 55: s = "LDN_FP expected"; break;
case 56: s = "LD_FN expected"; break;
case 57: s = "LDN_FN expected"; break;
case 58: s = "A_FP expected"; break;
case 59: s = "AN_FP expected"; break;
case 60: s = "A_FN expected"; break;
case 61: s = "AN_FN expected"; break;
case 62: s = "O_FP expected"; break;
case 63: s = "ON_FP expected"; break;
case 64: s = "O_FN expected"; break;
case 65: s = "ON_FN expected"; break;
case 66: s = "X_FP expected"; break;
case 67: s = "XN_FP expected"; break;
case 68: s = "X_FN expected"; break;
case 69: s = "XN_FN expected"; break;
case 70: s = "ST_FP expected"; break;
case 71: s = "ST_FN expected"; break;
case 72: s = "MOVE expected"; break;
case 73: s = "MOVE_F expected"; break;
case 74: s = "MOVE_BOOL expected"; break;
case 75: s = "MOVE_N_BOOL expected"; break;
case 76: s = "MOVE_BLOCK expected"; break;
case 77: s = "MOVE_BOOL_BLOCK expected"; break;
case 78: s = "FILL_BLOCK expected"; break;
case 79: s = "FILL_BOOL_BLOCK expected"; break;
case 80: s = "MOVE_ENDIAN expected"; break;
case 81: s = "SEL expected"; break;
case 82: s = "MUX expected"; break;
case 83: s = "MUX_2 expected"; break;
case 84: s = "SWAP expected"; break;
case 85: s = "XCHG expected"; break;
case 86: s = "MOVE_AT expected"; break;
case 87: s = "MOVE_MEM expected"; break;
case 88: s = "GET_TYPE_INDEX expected"; break;
case 89: s = "MOVE_INDEX expected"; break;
// Codes 90 to 142 hold the NADDR family and the MOVE_ messages that follow it. Their order is
// fixed by the case numbers, not by the names, so inserting a new entry would shift every later
// code.
case 90: s = "NADDR_DIRECT expected"; break;
case 91: s = "NADDR_INDEX expected"; break;
case 92: s = "NADDR_DIRECT_GRANT expected"; break;
case 93: s = "NADDR_INDEX_GRANT expected"; break;
case 94: s = "NADDR expected"; break;
case 95: s = "NADDR_GRANT expected"; break;
case 96: s = "NADDR_GRANT_DB expected"; break;
case 97: s = "NADDR_NIL expected"; break;
case 98: s = "NADDR_NIL_IF expected"; break;
case 99: s = "NADDR_AREF expected"; break;
case 100: s = "NADDR_AREF2 expected"; break;
case 101: s = "NADDR_OFFSET expected"; break;
case 102: s = "NADDR_AREA expected"; break;
case 103: s = "NADDR_DB expected"; break;
case 104: s = "NADDR_GRANT_LEN expected"; break;
case 105: s = "NADDR48 expected"; break;
case 106: s = "NADDR48_GRANT expected"; break;
case 107: s = "NADDR32 expected"; break;
case 108: s = "NADDR_ANY expected"; break;
case 109: s = "NADDR_NENA expected"; break;
case 110: s = "NADDR_GRANT_IF expected"; break;
case 111: s = "SET_TYPE expected"; break;
case 112: s = "SET_TYPE_INDEX expected"; break;
case 113: s = "REGRANT_INSTANCE expected"; break;
case 114: s = "NADDR_INSTANCE expected"; break;
case 115: s = "NADDR_INSTANCE_DIRECT expected"; break;
case 116: s = "NADDR_INSTANCE_INDEX expected"; break;
case 117: s = "NADDR_FROM_TSL expected"; break;
case 118: s = "NADDR_GRANT_BLOCK expected"; break;
case 119: s = "NADDR_GRANT_BLOCK_INDEX expected"; break;
case 120: s = "MOVE_NADDR expected"; break;
case 121: s = "MOVE_NADDR_GRANT expected"; break;
case 122: s = "MOVE_MREF expected"; break;
case 123: s = "MOVE_AREF expected"; break;
case 124: s = "MOVE_OFFSET expected"; break;
case 125: s = "MOVE_AREA expected"; break;
case 126: s = "MOVE_DBNO expected"; break;
case 127: s = "MOVE_DBNO_2 expected"; break;
case 128: s = "MOVE_DBLEN expected"; break;
case 129: s = "IS_DB_READONLY expected"; break;
case 130: s = "IS_NIL expected"; break;
case 131: s = "IS_GRANTED expected"; break;
case 132: s = "IS_CLASSIC expected"; break;
case 133: s = "CHECK_TYPE expected"; break;
case 134: s = "CHECK_TYPE_INDEX expected"; break;
case 135: s = "MOVE_TYPE expected"; break;
case 136: s = "MOVE_GRANT_LEN expected"; break;
case 137: s = "MOVE_NADDR_3 expected"; break;
case 138: s = "MOVE_NADDR_4 expected"; break;
case 139: s = "MOVE_NADDR_5 expected"; break;
case 140: s = "MOVE_NADDR_6 expected"; break;
case 141: s = "MOVE_NADDR_TO_TSL expected"; break;
case 142: s = "MOVE_TYPE_INFO expected"; break;
case 143: s = "LD_TIMER expected"; break;
case 144: s = "LDN_TIMER expected"; break;
case 145: s = "A_TIMER expected"; break;
case 146: s = "AN_TIMER expected"; break;
case 147: s = "O_TIMER expected"; break;
case 148: s = "ON_TIMER expected"; break;
case 149: s = "X_TIMER expected"; break;
case 150: s = "XN_TIMER expected"; break;
case 151: s = "SP expected"; break;
case 152: s = "SE expected"; break;
case 153: s = "SD expected"; break;
case 154: s = "SS expected"; break;
case 155: s = "SF expected"; break;
case 156: s = "R_TIMER expected"; break;
case 157: s = "FR_TIMER expected"; break;
case 158: s = "LC_TIMER expected"; break;
case 159: s = "LB_TIMER expected"; break;
case 160: s = "LD_COUNTER expected"; break;
case 161: s = "LDN_COUNTER expected"; break;
case 162: s = "A_COUNTER expected"; break;
case 163: s = "AN_COUNTER expected"; break;
case 164: s = "O_COUNTER expected"; break;
case 165: s = "ON_COUNTER expected"; break;
case 166: s = "X_COUNTER expected"; break;
case 167: s = "XN_COUNTER expected"; break;
case 168: s = "CU expected"; break;
case 169: s = "CD expected"; break;
case 170: s = "S_COUNTER expected"; break;
case 171: s = "R_COUNTER expected"; break;
case 172: s = "FR_COUNTER expected"; break;
case 173: s = "LC_COUNTER expected"; break;
case 174: s = "LB_COUNTER expected"; break;
case 175: s = "TON expected"; break;
case 176: s = "TOF expected"; break;
case 177: s = "TP expected"; break;
case 178: s = "TA expected"; break;
case 179: s = "R_TA expected"; break;
case 180: s = "ET expected"; break;
case 181: s = "PT expected"; break;
case 182: s = "LD_Q expected"; break;
case 183: s = "LDN_Q expected"; break;
case 184: s = "A_Q expected"; break;
case 185: s = "AN_Q expected"; break;
case 186: s = "O_Q expected"; break;
case 187: s = "ON_Q expected"; break;
case 188: s = "X_Q expected"; break;
case 189: s = "XN_Q expected"; break;
case 190: s = "CU_IEC expected"; break;
case 191: s = "CD_IEC expected"; break;
case 192: s = "S_IEC expected"; break;
case 193: s = "R_IEC expected"; break;
case 194: s = "CV expected"; break;
case 195: s = "PV expected"; break;
// ADD, SUB, MUL and DIV sit at 196 to 199. AND, OR and XOR sit at 227 to 229. The _BLOCK forms of
// these seven stems reappear later, at 421 to 427.
case 196: s = "ADD expected"; break;
case 197: s = "SUB expected"; break;
case 198: s = "MUL expected"; break;
case 199: s = "DIV expected"; break;
case 200: s = "MOD expected"; break;
case 201: s = "POW_R expected"; break;
case 202: s = "POW_I expected"; break;
case 203: s = "ABS expected"; break;
case 204: s = "NEG expected"; break;
case 205: s = "MIN expected"; break;
case 206: s = "MAX expected"; break;
case 207: s = "LIMIT expected"; break;
case 208: s = "NORMALIZE expected"; break;
case 209: s = "SCALE expected"; break;
case 210: s = "FRAC expected"; break;
case 211: s = "SQRT expected"; break;
case 212: s = "SQR expected"; break;
case 213: s = "LOGN expected"; break;
case 214: s = "EXP expected"; break;
case 215: s = "SIN expected"; break;
case 216: s = "COS expected"; break;
case 217: s = "TAN expected"; break;
case 218: s = "ASIN expected"; break;
case 219: s = "ACOS expected"; break;
case 220: s = "ATAN expected"; break;
case 221: s = "CONVERT expected"; break;
case 222: s = "ROUND expected"; break;
case 223: s = "CEIL expected"; break;
case 224: s = "FLOOR expected"; break;
case 225: s = "TRUNC expected"; break;
case 226: s = "CONVERT_TIME expected"; break;
case 227: s = "AND expected"; break;
case 228: s = "OR expected"; break;
case 229: s = "XOR expected"; break;
case 230: s = "RL expected"; break;
case 231: s = "RLQ expected"; break;
case 232: s = "RR expected"; break;
case 233: s = "RRQ expected"; break;
case 234: s = "RL_A1 expected"; break;
case 235: s = "RR_A1 expected"; break;
case 236: s = "SL expected"; break;
case 237: s = "SLQ expected"; break;
case 238: s = "SR expected"; break;
case 239: s = "SRQ expected"; break;
case 240: s = "LD_BIT expected"; break;
case 241: s = "ST_BIT expected"; break;
case 242: s = "BIT expected"; break;
case 243: s = "SET_BIT expected"; break;
case 244: s = "FIND_FIRST_BIT_SET expected"; break;
case 245: s = "GET_SLICE expected"; break;
case 246: s = "SET_SLICE expected"; break;
case 247: s = "SCATTER expected"; break;
case 248: s = "GATHER expected"; break;
// Plain comparison messages use only the four prefixes LD_, A_, O_ and X_, with no negated forms,
// at 249 to 252. The string versions at 329 to 332 and the struct versions at 437 to 448 keep the
// same four-prefix order.
case 249: s = "LD_CMP expected"; break;
case 250: s = "A_CMP expected"; break;
case 251: s = "O_CMP expected"; break;
case 252: s = "X_CMP expected"; break;
case 253: s = "LD_OK expected"; break;
case 254: s = "LDN_OK expected"; break;
case 255: s = "A_OK expected"; break;
case 256: s = "AN_OK expected"; break;
case 257: s = "O_OK expected"; break;
case 258: s = "ON_OK expected"; break;
case 259: s = "X_OK expected"; break;
case 260: s = "XN_OK expected"; break;
case 261: s = "LD_IN expected"; break;
case 262: s = "LDN_IN expected"; break;
case 263: s = "A_IN expected"; break;
case 264: s = "AN_IN expected"; break;
case 265: s = "O_IN expected"; break;
case 266: s = "ON_IN expected"; break;
case 267: s = "X_IN expected"; break;
case 268: s = "XN_IN expected"; break;
case 269: s = "MOVE_CLASSIC expected"; break;
case 270: s = "MODIV expected"; break;
case 271: s = "DIV_CLASSIC expected"; break;
case 272: s = "MUL_CLASSIC expected"; break;
case 273: s = "SPLIT_AREF expected"; break;
case 274: s = "COMBINE_AREF expected"; break;
case 275: s = "ADD_AREF_CLASSIC expected"; break;
case 276: s = "LD_STW expected"; break;
case 277: s = "A_STW expected"; break;
case 278: s = "O_STW expected"; break;
case 279: s = "X_STW expected"; break;
case 280: s = "GET_STW expected"; break;
case 281: s = "SET_STW expected"; break;
case 282: s = "LABEL expected"; break;
case 283: s = "JMP expected"; break;
case 284: s = "JMP_BOOL expected"; break;
case 285: s = "JL expected"; break;
case 286: s = "LOOP_NE expected"; break;
case 287: s = "LOOP_GT expected"; break;
case 288: s = "JMP_IN expected"; break;
case 289: s = "JMP_OUT expected"; break;
case 290: s = "JMP_CMP expected"; break;
case 291: s = "JMP_STW expected"; break;
case 292: s = "JMP_CMP_IN expected"; break;
case 293: s = "CHECK_SIGNATURE expected"; break;
case 294: s = "CALL expected"; break;
case 295: s = "CALL_COIL expected"; break;
case 296: s = "CALL_COIL_INSTANCE expected"; break;
case 297: s = "CALL_INDEX expected"; break;
case 298: s = "CALL_EXECUTE expected"; break;
case 299: s = "CALL_EXECUTE_GLOBAL expected"; break;
case 300: s = "CALL_FRAME_CLEAR expected"; break;
case 301: s = "RET_RLO expected"; break;
case 302: s = "RET_RLO_GLOBAL expected"; break;
case 303: s = "RET expected"; break;
case 304: s = "RET_GLOBAL expected"; break;
case 305: s = "CALL_METHOD expected"; break;
case 306: s = "CALL_METHOD_INDEX expected"; break;
case 307: s = "CALL_VIRTUAL expected"; break;
case 308: s = "IF_LEV_GT expected"; break;
case 309: s = "ELSIF_LEV_GT expected"; break;
case 310: s = "IF_FAM_EQ expected"; break;
case 311: s = "ELSIF_FAM_EQ expected"; break;
case 312: s = "ELSE expected"; break;
case 313: s = "ENDIF expected"; break;
case 314: s = "CANNOT expected"; break;
case 315: s = "BREAK expected"; break;
case 316: s = "TCS expected"; break;
case 317: s = "TCS_NOOP expected"; break;
case 318: s = "STR_LEN expected"; break;
case 319: s = "STR_LEFT expected"; break;
case 320: s = "STR_RIGHT expected"; break;
case 321: s = "STR_MID expected"; break;
case 322: s = "STR_CONCAT expected"; break;
case 323: s = "STR_INSERT expected"; break;
case 324: s = "STR_DELETE expected"; break;
case 325: s = "STR_REPLACE expected"; break;
case 326: s = "STR_FIND expected"; break;
case 327: s = "STR_CHAR expected"; break;
case 328: s = "STR_COPY expected"; break;
case 329: s = "LD_CMP_STR expected"; break;
case 330: s = "A_CMP_STR expected"; break;
case 331: s = "O_CMP_STR expected"; break;
case 332: s = "X_CMP_STR expected"; break;
case 333: s = "STR_GET expected"; break;
case 334: s = "STR_SET expected"; break;
case 335: s = "GET_ERRORID expected"; break;
case 336: s = "THROW expected"; break;
case 337: s = "THROW_IF expected"; break;
case 338: s = "THROW_OP_IF expected"; break;
case 339: s = "GET_STACK_DEPTH expected"; break;
case 340: s = "GET_STACK_ENTRY expected"; break;
case 341: s = "MOVE_STACK expected"; break;
case 342: s = "LD_BBOOL expected"; break;
case 343: s = "LDN_BBOOL expected"; break;
case 344: s = "A_BBOOL expected"; break;
case 345: s = "AN_BBOOL expected"; break;
case 346: s = "O_BBOOL expected"; break;
case 347: s = "ON_BBOOL expected"; break;
case 348: s = "X_BBOOL expected"; break;
case 349: s = "XN_BBOOL expected"; break;
case 350: s = "SET_BBOOL expected"; break;
case 351: s = "CLR_BBOOL expected"; break;
case 352: s = "ST_BBOOL expected"; break;
case 353: s = "ST_BBOOL_BLOCK expected"; break;
case 354: s = "STN_BBOOL expected"; break;
case 355: s = "STN_BBOOL_BLOCK expected"; break;
case 356: s = "S_BBOOL expected"; break;
case 357: s = "R_BBOOL expected"; break;
case 358: s = "ST_LD_BBOOL expected"; break;
case 359: s = "A_ST_BBOOL expected"; break;
case 360: s = "A_ST_LD_BBOOL expected"; break;
case 361: s = "FP_BBOOL expected"; break;
case 362: s = "FN_BBOOL expected"; break;
case 363: s = "LD_FP_BBOOL expected"; break;
case 364: s = "LDN_FP_BBOOL expected"; break;
case 365: s = "LD_FN_BBOOL expected"; break;
case 366: s = "LDN_FN_BBOOL expected"; break;
case 367: s = "A_FP_BBOOL expected"; break;
case 368: s = "AN_FP_BBOOL expected"; break;
case 369: s = "A_FN_BBOOL expected"; break;
case 370: s = "AN_FN_BBOOL expected"; break;
case 371: s = "O_FP_BBOOL expected"; break;
case 372: s = "ON_FP_BBOOL expected"; break;
case 373: s = "O_FN_BBOOL expected"; break;
case 374: s = "ON_FN_BBOOL expected"; break;
case 375: s = "X_FP_BBOOL expected"; break;
case 376: s = "XN_FP_BBOOL expected"; break;
case 377: s = "X_FN_BBOOL expected"; break;
case 378: s = "XN_FN_BBOOL expected"; break;
case 379: s = "ST_FP_BBOOL expected"; break;
case 380: s = "ST_FN_BBOOL expected"; break;
case 381: s = "MOVE_BOOL_18 expected"; break;
case 382: s = "MOVE_BOOL_81 expected"; break;
case 383: s = "MOVE_BOOL_BLOCK_18 expected"; break;
case 384: s = "MOVE_BOOL_BLOCK_81 expected"; break;
case 385: s = "FILL_BBOOL_BLOCK expected"; break;
case 386: s = "SEL_BBOOL expected"; break;
case 387: s = "RLQ_BBOOL expected"; break;
case 388: s = "RRQ_BBOOL expected"; break;
case 389: s = "SLQ_BBOOL expected"; break;
case 390: s = "SRQ_BBOOL expected"; break;
case 391: s = "GET_BIT_BBOOL expected"; break;
case 392: s = "SET_BIT_BBOOL expected"; break;
case 393: s = "JMP_BBOOL expected"; break;
case 394: s = "RET_BBOOL expected"; break;
// The F_ prefixed mnemonics run from 395 to 420 in one block. Further F_ names that appear later,
// at 656 to 661, lie outside this run.
case 395: s = "F_SET_DSIG expected"; break;
case 396: s = "F_GET_DSIG expected"; break;
case 397: s = "F_AND_BOOL expected"; break;
case 398: s = "F_OR_BOOL expected"; break;
case 399: s = "F_XOR_BOOL expected"; break;
case 400: s = "F_PROPAGATE expected"; break;
case 401: s = "F_SCATTER expected"; break;
case 402: s = "F_GATHER expected"; break;
case 403: s = "F_ENCODE expected"; break;
case 404: s = "F_ENCODE_BLOCK expected"; break;
case 405: s = "F_NEGATION expected"; break;
case 406: s = "F_ADD expected"; break;
case 407: s = "F_SUB expected"; break;
case 408: s = "F_MUL expected"; break;
case 409: s = "F_CMP expected"; break;
case 410: s = "F_TRMOVE expected"; break;
case 411: s = "F_TRMOVE_BLOCK expected"; break;
case 412: s = "F_CC_WO_IN expected"; break;
case 413: s = "F_CC_IN_WO expected"; break;
case 414: s = "F_CC_IN_DIN expected"; break;
case 415: s = "F_CC_DIN_IN expected"; break;
case 416: s = "F_CC_DWO_DIN expected"; break;
case 417: s = "F_AND expected"; break;
case 418: s = "F_OR expected"; break;
case 419: s = "F_XOR expected"; break;
case 420: s = "F_SR expected"; break;
case 421: s = "ADD_BLOCK expected"; break;
case 422: s = "SUB_BLOCK expected"; break;
case 423: s = "MUL_BLOCK expected"; break;
case 424: s = "DIV_BLOCK expected"; break;
case 425: s = "AND_BLOCK expected"; break;
case 426: s = "OR_BLOCK expected"; break;
case 427: s = "XOR_BLOCK expected"; break;
case 428: s = "MOVE_STRUCT expected"; break;
case 429: s = "MOVE_STRUCT_INDEX expected"; break;
case 430: s = "MOVE_STRUCT_DYNAMIC expected"; break;
case 431: s = "MOVE_STRUCT_AT expected"; break;
case 432: s = "MOVE_STRUCT_AT_INDEX expected"; break;
case 433: s = "MOVE_STRUCT_AT_DYNAMIC expected"; break;
case 434: s = "RESET_STRUCT expected"; break;
case 435: s = "RESET_STRUCT_INDEX expected"; break;
case 436: s = "RESET_STRUCT_DYNAMIC expected"; break;
// The struct comparisons come in three sets of four: plain at 437 to 440, _INDEX at 441 to 444 and
// _DYNAMIC at 445 to 448. Each set uses LD_, A_, O_ and X_ in that order.
case 437: s = "LD_CMP_STRUCT expected"; break;
case 438: s = "A_CMP_STRUCT expected"; break;
case 439: s = "O_CMP_STRUCT expected"; break;
case 440: s = "X_CMP_STRUCT expected"; break;
case 441: s = "LD_CMP_STRUCT_INDEX expected"; break;
case 442: s = "A_CMP_STRUCT_INDEX expected"; break;
case 443: s = "O_CMP_STRUCT_INDEX expected"; break;
case 444: s = "X_CMP_STRUCT_INDEX expected"; break;
case 445: s = "LD_CMP_STRUCT_DYNAMIC expected"; break;
case 446: s = "A_CMP_STRUCT_DYNAMIC expected"; break;
case 447: s = "O_CMP_STRUCT_DYNAMIC expected"; break;
case 448: s = "X_CMP_STRUCT_DYNAMIC expected"; break;
case 449: s = "ADDOFF expected"; break;
case 450: s = "ADDOFF_GRANT expected"; break;
case 451: s = "ADDOFF_TYPED expected"; break;
case 452: s = "SET_BOUNDS expected"; break;
case 453: s = "SET_TYPE_BOUNDS expected"; break;
case 454: s = "SET_TYPE_BOUNDS_INDEX expected"; break;
case 455: s = "MOVE_BOUND expected"; break;
case 456: s = "MOVE_BOUNDS expected"; break;
case 457: s = "REMAINING_ELEMENTS expected"; break;
case 458: s = "REMAINING_ELEMENTS_BOOL expected"; break;
case 459: s = "OFFSET_FOR_INDEX_INIT expected"; break;
case 460: s = "OFFSET_FOR_INDEX expected"; break;
case 461: s = "KEEP_GRANTED expected"; break;
case 462: s = "OFFSET_FOR_INDEX_CHECK expected"; break;
case 463: s = "OFFSET_FOR_INDEX_INIT_2 expected"; break;
case 464: s = "OFFSET_FOR_INDEX_2 expected"; break;
case 465: s = "MOVE_INSTANCE expected"; break;
case 466: s = "MOVE_INSTANCE_MERGE expected"; break;
case 467: s = "MOVE_INSTANCE_SPLIT expected"; break;
case 468: s = "PERFORMANCE_COUNTER expected"; break;
case 469: s = "PERFORMANCE_FREQUENCY expected"; break;
case 470: s = "RUNTIME expected"; break;
case 471: s = "INC_REF expected"; break;
case 472: s = "LOCK expected"; break;
case 473: s = "UNLOCK expected"; break;
case 474: s = "STATION expected"; break;
case 475: s = "CRC16 expected"; break;
case 476: s = "CRC24 expected"; break;
case 477: s = "CRC32 expected"; break;
case 478: s = "INTERLOCK expected"; break;
case 479: s = "SUPERVISION expected"; break;
case 480: s = "FIND expected"; break;
case 481: s = "MOVE_SIGNATURE expected"; break;
case 482: s = "NOP_FF expected"; break;
case 483: s = "GET_ERROR expected"; break;
// Codes 484 to 511 name keyword and area tokens rather than instructions. The numbered
// register-style names then begin directly after them.
case 484: s = "AREA expected"; break;
case 485: s = "TRUE expected"; break;
case 486: s = "FALSE expected"; break;
case 487: s = "POINTER expected"; break;
case 488: s = "TYPE_SAFE expected"; break;
case 489: s = "CLASSIC expected"; break;
case 490: s = "RETAIN expected"; break;
case 491: s = "VOLATILE expected"; break;
case 492: s = "DBa expected"; break;
case 493: s = "TOACCESS expected"; break;
case 494: s = "DBX expected"; break;
case 495: s = "DIX expected"; break;
case 496: s = "INPUT expected"; break;
case 497: s = "OUTPUT expected"; break;
case 498: s = "MEMORY expected"; break;
case 499: s = "LOCAL expected"; break;
case 500: s = "PERIPHERIEINPUT expected"; break;
case 501: s = "PERIPHERIEOUTPUT expected"; break;
case 502: s = "PERIPHERIE expected"; break;
case 503: s = "V expected"; break;
case 504: s = "L expected"; break;
case 505: s = "_T expected"; break;
case 506: s = "C expected"; break;
case 507: s = "DB expected"; break;
case 508: s = "NATIVE1 expected"; break;
case 509: s = "NATIVE2 expected"; break;
case 510: s = "NATIVE4 expected"; break;
case 511: s = "NATIVE8 expected"; break;
// H0 to H63 occupy 64 consecutive codes, 512 to 575, so the numeric suffix equals n minus 512. For
// example, code 530 prints H18 expected.
case 512: s = "H0 expected"; break;
case 513: s = "H1 expected"; break;
case 514: s = "H2 expected"; break;
case 515: s = "H3 expected"; break;
case 516: s = "H4 expected"; break;
case 517: s = "H5 expected"; break;
case 518: s = "H6 expected"; break;
case 519: s = "H7 expected"; break;
case 520: s = "H8 expected"; break;
case 521: s = "H9 expected"; break;
case 522: s = "H10 expected"; break;
case 523: s = "H11 expected"; break;
case 524: s = "H12 expected"; break;
case 525: s = "H13 expected"; break;
case 526: s = "H14 expected"; break;
case 527: s = "H15 expected"; break;
case 528: s = "H16 expected"; break;
case 529: s = "H17 expected"; break;
case 530: s = "H18 expected"; break;
case 531: s = "H19 expected"; break;
case 532: s = "H20 expected"; break;
case 533: s = "H21 expected"; break;
case 534: s = "H22 expected"; break;
case 535: s = "H23 expected"; break;
case 536: s = "H24 expected"; break;
case 537: s = "H25 expected"; break;
case 538: s = "H26 expected"; break;
case 539: s = "H27 expected"; break;
case 540: s = "H28 expected"; break;
case 541: s = "H29 expected"; break;
case 542: s = "H30 expected"; break;
case 543: s = "H31 expected"; break;
case 544: s = "H32 expected"; break;
case 545: s = "H33 expected"; break;
case 546: s = "H34 expected"; break;
case 547: s = "H35 expected"; break;
case 548: s = "H36 expected"; break;
case 549: s = "H37 expected"; break;
case 550: s = "H38 expected"; break;
case 551: s = "H39 expected"; break;
case 552: s = "H40 expected"; break;
case 553: s = "H41 expected"; break;
case 554: s = "H42 expected"; break;
case 555: s = "H43 expected"; break;
case 556: s = "H44 expected"; break;
case 557: s = "H45 expected"; break;
case 558: s = "H46 expected"; break;
case 559: s = "H47 expected"; break;
case 560: s = "H48 expected"; break;
case 561: s = "H49 expected"; break;
case 562: s = "H50 expected"; break;
case 563: s = "H51 expected"; break;
case 564: s = "H52 expected"; break;
case 565: s = "H53 expected"; break;
case 566: s = "H54 expected"; break;
case 567: s = "H55 expected"; break;
case 568: s = "H56 expected"; break;
case 569: s = "H57 expected"; break;
case 570: s = "H58 expected"; break;
case 571: s = "H59 expected"; break;
case 572: s = "H60 expected"; break;
case 573: s = "H61 expected"; break;
case 574: s = "H62 expected"; break;
case 575: s = "H63 expected"; break;
case 576: s = "TsL expected"; break;
case 577: s = "TsV expected"; break;
// TsH0 to TsH63 use the same layout at 578 to 641, so the suffix equals n minus 578; code 600
// prints TsH22 expected. TsL and TsV sit just before this run, at 576 and 577.
case 578: s = "TsH0 expected"; break;
case 579: s = "TsH1 expected"; break;
case 580: s = "TsH2 expected"; break;
case 581: s = "TsH3 expected"; break;
case 582: s = "TsH4 expected"; break;
case 583: s = "TsH5 expected"; break;
case 584: s = "TsH6 expected"; break;
case 585: s = "TsH7 expected"; break;
case 586: s = "TsH8 expected"; break;
case 587: s = "TsH9 expected"; break;
case 588: s = "TsH10 expected"; break;
case 589: s = "TsH11 expected"; break;
case 590: s = "TsH12 expected"; break;
case 591: s = "TsH13 expected"; break;
case 592: s = "TsH14 expected"; break;
case 593: s = "TsH15 expected"; break;
case 594: s = "TsH16 expected"; break;
case 595: s = "TsH17 expected"; break;
case 596: s = "TsH18 expected"; break;
case 597: s = "TsH19 expected"; break;
case 598: s = "TsH20 expected"; break;
case 599: s = "TsH21 expected"; break;
case 600: s = "TsH22 expected"; break;
case 601: s = "TsH23 expected"; break;
case 602: s = "TsH24 expected"; break;
case 603: s = "TsH25 expected"; break;
case 604: s = "TsH26 expected"; break;
case 605: s = "TsH27 expected"; break;
case 606: s = "TsH28 expected"; break;
case 607: s = "TsH29 expected"; break;
case 608: s = "TsH30 expected"; break;
case 609: s = "TsH31 expected"; break;
case 610: s = "TsH32 expected"; break;
case 611: s = "TsH33 expected"; break;
case 612: s = "TsH34 expected"; break;
case 613: s = "TsH35 expected"; break;
case 614: s = "TsH36 expected"; break;
case 615: s = "TsH37 expected"; break;
case 616: s = "TsH38 expected"; break;
case 617: s = "TsH39 expected"; break;
case 618: s = "TsH40 expected"; break;
case 619: s = "TsH41 expected"; break;
case 620: s = "TsH42 expected"; break;
case 621: s = "TsH43 expected"; break;
case 622: s = "TsH44 expected"; break;
case 623: s = "TsH45 expected"; break;
case 624: s = "TsH46 expected"; break;
case 625: s = "TsH47 expected"; break;
case 626: s = "TsH48 expected"; break;
case 627: s = "TsH49 expected"; break;
case 628: s = "TsH50 expected"; break;
case 629: s = "TsH51 expected"; break;
case 630: s = "TsH52 expected"; break;
case 631: s = "TsH53 expected"; break;
case 632: s = "TsH54 expected"; break;
case 633: s = "TsH55 expected"; break;
case 634: s = "TsH56 expected"; break;
case 635: s = "TsH57 expected"; break;
case 636: s = "TsH58 expected"; break;
case 637: s = "TsH59 expected"; break;
case 638: s = "TsH60 expected"; break;
case 639: s = "TsH61 expected"; break;
case 640: s = "TsH62 expected"; break;
case 641: s = "TsH63 expected"; break;
case 642: s = "DBretain expected"; break;
case 643: s = "DBvolatile expected"; break;
case 644: s = "OB_c expected"; break;
case 645: s = "OB_n expected"; break;
case 646: s = "FC_c expected"; break;
case 647: s = "FC_n expected"; break;
case 648: s = "FB_c expected"; break;
case 649: s = "FB_n expected"; break;
case 650: s = "DB_classic expected"; break;
case 651: s = "DB_retain expected"; break;
case 652: s = "DB_volatile expected"; break;
case 653: s = "DB_a expected"; break;
case 654: s = "PIPI expected"; break;
case 655: s = "PIPQ expected"; break;
case 656: s = "F_COND expected"; break;
case 657: s = "F_ENO expected"; break;
case 658: s = "F_WRITE expected"; break;
case 659: s = "F_NOT expected"; break;
case 660: s = "F_NOINT expected"; break;
case 661: s = "F_STW expected"; break;
case 662: s = "SLOTBIT expected"; break;
case 663: s = "SLOT8 expected"; break;
case 664: s = "SLOT16 expected"; break;
case 665: s = "SLOT32 expected"; break;
case 666: s = "SLOT64 expected"; break;
case 667: s = "SLOTREAL expected"; break;
case 668: s = "VIRTUAL expected"; break;
case 669: s = "GLOBAL expected"; break;
case 670: s = "BLOCK expected"; break;
case 671: s = "SYSTEM expected"; break;
case 672: s = "GRANTED expected"; break;
case 673: s = "RLO expected"; break;
case 674: s = "NOT_RLO expected"; break;
case 675: s = "BR expected"; break;
case 676: s = "NOT_BR expected"; break;
case 677: s = "OV expected"; break;
case 678: s = "NOT_OV expected"; break;
case 679: s = "OS expected"; break;
case 680: s = "NOT_OS expected"; break;
// The comparison names EQ, NE, GT, LT, GE, LE, UO and NU at 681 to 688 reappear with a NOT_ prefix
// at 696 to 703 in the same order. The negated code is therefore always the plain code plus 15;
// for example, GT at 683 pairs with NOT_GT at 698.
case 681: s = "EQ expected"; break;
case 682: s = "NE expected"; break;
case 683: s = "GT expected"; break;
case 684: s = "LT expected"; break;
case 685: s = "GE expected"; break;
case 686: s = "LE expected"; break;
case 687: s = "UO expected"; break;
case 688: s = "NU expected"; break;
case 689: s = "A1 expected"; break;
case 690: s = "A0 expected"; break;
case 691: s = "NOT_OR expected"; break;
case 692: s = "STA expected"; break;
case 693: s = "NOT_STA expected"; break;
case 694: s = "NFL expected"; break;
case 695: s = "NOT_NFL expected"; break;
case 696: s = "NOT_EQ expected"; break;
case 697: s = "NOT_NE expected"; break;
case 698: s = "NOT_GT expected"; break;
case 699: s = "NOT_LT expected"; break;
case 700: s = "NOT_GE expected"; break;
case 701: s = "NOT_LE expected"; break;
case 702: s = "NOT_UO expected"; break;
case 703: s = "NOT_NU expected"; break;
// Codes 704 to 772 name data type and block kind keywords, from BYTE through TRIGGER. Each prints
// as the bare keyword followed by expected.
case 704: s = "BYTE expected"; break;
case 705: s = "WORD expected"; break;
case 706: s = "DWORD expected"; break;
case 707: s = "LWORD expected"; break;
case 708: s = "USINT expected"; break;
case 709: s = "UINT expected"; break;
case 710: s = "UDINT expected"; break;
case 711: s = "ULINT expected"; break;
case 712: s = "SINT expected"; break;
case 713: s = "INT expected"; break;
case 714: s = "DINT expected"; break;
case 715: s = "LINT expected"; break;
case 716: s = "BCD8 expected"; break;
case 717: s = "BCD16 expected"; break;
case 718: s = "BCD32 expected"; break;
case 719: s = "BCD64 expected"; break;
case 720: s = "BOOL expected"; break;
case 721: s = "BBOOL expected"; break;
case 722: s = "REAL expected"; break;
case 723: s = "LREAL expected"; break;
case 724: s = "OFFSET expected"; break;
case 725: s = "AREF expected"; break;
case 726: s = "MREF expected"; break;
case 727: s = "_ANY expected"; break;
case 728: s = "CHAR expected"; break;
case 729: s = "WCHAR expected"; break;
case 730: s = "STRING expected"; break;
case 731: s = "WSTRING expected"; break;
case 732: s = "REF expected"; break;
case 733: s = "DATE expected"; break;
case 734: s = "S5TIME expected"; break;
case 735: s = "TIME expected"; break;
case 736: s = "TOD expected"; break;
case 737: s = "MTIME expected"; break;
case 738: s = "LTIME expected"; break;
case 739: s = "LDT expected"; break;
case 740: s = "LTOD expected"; break;
case 741: s = "DT expected"; break;
case 742: s = "DTL expected"; break;
case 743: s = "S5COUNT expected"; break;
case 744: s = "IEC_TIMER expected"; break;
case 745: s = "IEC_LTIMER expected"; break;
case 746: s = "IEC_USCOUNTER expected"; break;
case 747: s = "IEC_UCOUNTER expected"; break;
case 748: s = "IEC_UDCOUNTER expected"; break;
case 749: s = "IEC_ULCOUNTER expected"; break;
case 750: s = "IEC_SCOUNTER expected"; break;
case 751: s = "IEC_COUNTER expected"; break;
case 752: s = "IEC_DCOUNTER expected"; break;
case 753: s = "IEC_LCOUNTER expected"; break;
case 754: s = "TIMER expected"; break;
case 755: s = "COUNTER expected"; break;
case 756: s = "VOID expected"; break;
case 757: s = "ERROR_STRUCT expected"; break;
case 758: s = "ARRAY expected"; break;
case 759: s = "STRUCT expected"; break;
case 760: s = "BLOCK_OB expected"; break;
case 761: s = "BLOCK_FC expected"; break;
case 762: s = "BLOCK_FB expected"; break;
case 763: s = "BLOCK_SFC expected"; break;
case 764: s = "BLOCK_SFB expected"; break;
case 765: s = "BLOCK_SDB expected"; break;
case 766: s = "BLOCK_CB expected"; break;
case 767: s = "BLOCK_SCB expected"; break;
case 768: s = "UDT expected"; break;
case 769: s = "SDT expected"; break;
case 770: s = "FBT expected"; break;
case 771: s = "MTH expected"; break;
case 772: s = "TRIGGER expected"; break;
// This is the only token message whose name is in quotes. The escaped quotes mean the printed line
// contains literal double quote characters around the token.
case 773: s = "\"lreal#\" expected"; break;
case 774: s = "??? expected"; break;
// From this case on, every message has the form invalid X. These codes follow directly after the
// token codes and end at 797, the highest numbered case.
case 775: s = "invalid BlockType"; break;
case 776: s = "invalid ImmediateConst"; break;
// Has the same text as code 776, just as 791 has the same text as 790. The printed line alone
// therefore cannot tell these pairs apart; only n can, for example in an override of SynErr.
case 777: s = "invalid ImmediateConst"; break;
case 778: s = "invalid Operator"; break;
case 779: s = "invalid Condition"; break;
case 780: s = "invalid Flag"; break;
case 781: s = "invalid Operand"; break;
case 782: s = "invalid PeripheryAccess"; break;
case 783: s = "invalid Type"; break;
case 784: s = "invalid AreaDB"; break;
case 785: s = "invalid Offset"; break;
case 786: s = "invalid MemoryAreaWithH"; break;
case 787: s = "invalid MemoryRef_Lit"; break;
case 788: s = "invalid Area"; break;
case 789: s = "invalid BitOffset"; break;
case 790: s = "invalid Native"; break;
case 791: s = "invalid Native"; break;
case 792: s = "invalid IndirectOffset"; break;
case 793: s = "invalid AreaIQMP"; break;
case 794: s = "invalid AreaV"; break;
case 795: s = "invalid AreaL"; break;
case 796: s = "invalid AreaH"; break;
case 797: s = "invalid AreaBlock"; break;

			// Any n outside 0 to 797 lands here and prints the raw number, so an unknown code is
			// still written and counted rather than dropped. For example, n = 900 gives error 900
			// and n = -1 gives error -1, each placed in slot 2 of the usual layout.
			default: s = "error " + n; break;
		}
		// The three-argument WriteLine fills slots 0, 1 and 2 of errMsgFormat with line, col and
		// s, in that order. Changing the order of the arguments here would swap the printed
		// fields.
		errorStream.WriteLine(errMsgFormat, line, col, s);
		// Incremented only after the write returns. If errorStream throws, count therefore keeps
		// its previous value.
		count++;
	}

	/// <summary>
	/// Reports an error whose text the caller supplies, in the same positioned layout as SynErr. s
	/// is passed as an argument and not as the format, so any braces inside it print literally and
	/// need no escaping.
	/// </summary>
	public virtual void SemErr (int line, int col, string s) {
		errorStream.WriteLine(errMsgFormat, line, col, s);
		// Counted exactly like a syntax error, so count alone cannot show how many errors of each
		// kind occurred.
		count++;
	}
	
	/// <summary>
	/// Position-free form: s becomes the whole output line, with no errMsgFormat and no line or
	/// column prefix. Callers must include any location text themselves. Because the single-string
	/// WriteLine does no formatting, braces in s print unchanged.
	/// </summary>
	public virtual void SemErr (string s) {
		errorStream.WriteLine(s);
		// Still counted, so messages with and without a position add to the same total.
		count++;
	}
	
	/// <summary>
	/// Writes in the same layout as the errors, so on the stream a warning looks just like an
	/// error. Only the wording of s can mark it as a warning.
	/// </summary>
	public virtual void Warning (int line, int col, string s) {
		// No increment follows, so warnings never change count, and any check of count made after
		// parsing ignores them.
		errorStream.WriteLine(errMsgFormat, line, col, s);
	}
	
	/// <summary>
	/// Position-free warning: writes s alone as one line and also leaves count unchanged. An empty
	/// s still produces a line terminator, which shows up as a blank line in the output.
	/// </summary>
	public virtual void Warning(string s) {
		errorStream.WriteLine(s);
	}
} // Errors
}
#pragma warning restore 162
