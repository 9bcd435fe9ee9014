/*
 * Checks the assembler's parser on text fed through a Scanner over UTF-8 bytes, with errors routed
 * to a StringWriter. Parse runs the whole input at once and returns the parser, so tests can read
 * its callee list entries and statements afterwards. The tests cover the operand forms, recovery
 * after a syntax error, token names in the vocabulary, and whether a statement's ToString reads
 * back as the same text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class ParserTests
    {
        private static Parser Parse(string text, StringWriter output)
        {
            var scanner = new Scanner(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            // The Errors object is replaced before Parse runs, so every message lands in the
            // caller's writer.
            var parser = new Parser(scanner) { errors = new Errors { errorStream = output } };
            parser.Parse();
            return parser;
        }

        [Fact]
        public void ParsesCalleeListAndOperandForms()
        {
            var output = new StringWriter();
            var parser = Parse(
                "PRE_CALLEE_LIST\n" +
                "  'MyFc' BLOCK_FC 12, LW#16#0123456789ABCDEF;\n" +
                "  'Lib' BLOCK_SFB;\n" +
                "END_PRE\n" +
                "LD_CMP EQ, F_NOT, INT, VIRTUAL SLOT16 3, W#16#00FF;\n" +
                "MOVE DB5 DBX [2.3], INPUT[1.0], PIPQ4[0.0], T#1s;\n" +
                "MOVE TYPE_SAFE GRANTED GLOBAL SLOT32 1[8], BLOCK L 2[VIRTUAL SLOT32 7], P#DB10 DBX 2.0 BYTE 10, 'AB';\n",
                output);

            // An empty writer means the whole input parsed without a message.
            Assert.Equal("", output.ToString());
            var callees = parser.CalleeListEntries;
            Assert.Equal(2, callees.Count);
            // The first entry carries a block number and a signature; the second carries neither.
            Assert.Equal(("MyFc", PlusType.BLOCK_FC, (ushort?)12), (callees[0].Symbol, callees[0].BlockType, callees[0].BlockNumber));
            // The LW#16# literal becomes the eight bytes BitConverter gives for that ulong.
            Assert.Equal(BitConverter.GetBytes(0x0123456789ABCDEFUL), callees[0].Signature);
            Assert.Equal(("Lib", PlusType.BLOCK_SFB, (ushort?)null), (callees[1].Symbol, callees[1].BlockType, callees[1].BlockNumber));
            // An entry without a signature gets an empty array, not null.
            Assert.Empty(callees[1].Signature);

            var s = parser.Statements;
            Assert.Equal(3, s.Count);
            Assert.Equal((PlusOperator.LD_CMP, PlusCondition.EQ, PlusFlag.F_NOT), (s[0].Operator, s[0].Condition, s[0].Flags));
            Assert.Equal(PlusType.INT, Assert.IsType<TypeOperand>(s[0].Operands[0]).Type);
            var native = Assert.IsType<NativeAccess>(s[0].Operands[1]);
            Assert.Equal((Scope.VIRTUAL, Location.SLOT16, 3u, 2), (native.Scope, native.Location, native.SlotNumber, native.Number));
            var word = Assert.IsType<ImmediateShortOperand>(s[0].Operands[2]);
            // W#16#00FF is read as a WORD with value 255.
            Assert.Equal((PlusType.WORD, 0xFFUL), (word.Type, word.Value));

            var db = Assert.IsType<DBAccess>(s[1].Operands[0]);
            // DBX [2.3] means byte 2, bit 3, which is 2 * 8 + 3 = 19 bits.
            Assert.Equal((Area.DBX, 5u, 19u), (db.DBArea, db.DBNumber, db.Offset.OffsetBits));
            var memory = Assert.IsType<MemoryAccess>(s[1].Operands[1]);
            // INPUT[1.0] is byte 1, which is 8 bits.
            Assert.Equal((Area.INPUT, 8u), (memory.MemoryArea, memory.Offset.OffsetBits));
            var periphery = Assert.IsType<PeripheryAccess>(s[1].Operands[2]);
            Assert.Equal((Area.PIPQ, 4u), (periphery.PIPArea, periphery.PIPNumber));
            var time = Assert.IsType<ImmediateShortOperand>(s[1].Operands[3]);
            // T#1s is a TIME of 1000.
            Assert.Equal((PlusType.TIME, 1000UL), (time.Type, time.Value));

            var constIndex = Assert.IsType<NativeAccess>(s[2].Operands[0]);
            Assert.True(constIndex.TypeSafe && constIndex.Granted && constIndex.IndirectOffset.IsConstant);
            // A bracketed number after the slot is a constant index, here 8.
            Assert.Equal(8UL, constIndex.IndirectOffset.Const.GetValue<ulong>());
            var varIndex = Assert.IsType<NativeAccess>(s[2].Operands[1]);
            Assert.Equal((Scope.BLOCK, Location.L), (varIndex.Scope, varIndex.Location));
            // A bracketed native access is a variable index, and it keeps its own location and
            // slot number.
            Assert.Equal((Location.SLOT32, 7u), (varIndex.IndirectOffset.Variable.Location, varIndex.IndirectOffset.Variable.SlotNumber));
            var any = Assert.IsType<ImmediateRefOperand>(s[2].Operands[2]).Value;
            // P#DB10 DBX 2.0 BYTE 10 gives DB 10 at bit 16, with BYTE and the count 10 as its any
            // part.
            Assert.Equal((10u, Area.DBX, 16u, (PlusType.BYTE, 10u)), (any.DBNumber, any.Area, any.Offset.OffsetBits, any.AnyPart));
            var text = Assert.IsType<ImmediateLongOperand>(s[2].Operands[3]);
            // The quoted text becomes a STRING whose bytes read back as Latin-1.
            Assert.Equal((PlusType.STRING, "AB"), (text.Type, Encoding.Latin1.GetString(text.Value.ToArray())));
        }

        [Fact]
        public void ReportsSyntaxErrorOnce()
        {
            var output = new StringWriter();
            // The second statement lacks the comma after INT, while the first and third are valid.
            var parser = Parse("NOP;\nMOVE INT L[2.0];\nMOVE INT, L[2.0];", output);

            // Only one message is printed, at column 10, where L follows "MOVE INT ". The parser
            // still recovers and counts all three statements.
            Assert.Equal("-- line 2 col 10: SEMICOLON expected" + Environment.NewLine, output.ToString());
            Assert.Equal(1, parser.errors.count);
            Assert.Equal(3, parser.Statements.Count);
        }

        [Fact]
        public void VocabularyHasFullTokenNames()
        {
            // Pins the token number of MOVE_BOOL_BLOCK in the shared vocabulary.
            Assert.Equal(77, Vocabulary.Instance.GetTokenNumber("MOVE_BOOL_BLOCK"));
        }

        [Fact]
        public void ToStringParsesBack()
        {
            // Each text is already in the form ToString prints, so flag order, spacing and literal
            // forms must match exactly.
            string[] texts =
            {
                "LD_CMP F_NOT, F_ENO, EQ, INT, WORD 255",
                "MOVE DB5 DBX [2.3], INPUT[1.0], PIPI4[0.0], TsH7[3.1]",
                "MOVE TYPE_SAFE GRANTED VIRTUAL L 3[BLOCK SLOT32 7], SYSTEM BLOCK 1[ULINT 8]",
                "MOVE TIME 1000, OFFSET P#2.3, AREF P#V 1.0, MREF P#DB5 DBX 2.0, ANY P#L 0.0 TIME 10",
            };
            foreach (var text in texts)
            {
                var output = new StringWriter();
                // The semicolon is appended only for parsing; ToString output has none.
                var parser = Parse(text + ";", output);
                Assert.Equal("", output.ToString());
                Assert.Equal(text, parser.Statements.Single().ToString());
            }
        }
    }
}
