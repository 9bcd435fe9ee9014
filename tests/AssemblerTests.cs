/*
 * Tests the MC7plus assembler. Assembler.Compile turns source text into calls on an
 * IMC7plusExchange2, and a recording implementation writes each call as one string, so that whole
 * instruction streams can be compared. Further tests check statement rules directly and check that
 * every mnemonic token has a rule. They also check that an erroneous text reports a single located
 * error and emits no instructions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AX.MC7plus.Assembler;
using AX.MC7plus.Assembler.Checks;
using AX.MC7plus.Assembler.Mc7Plus;
using AX.MC7plus.Assembler.Parser;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class AssemblerTests
    {
        /// <summary>Writes each exchange call as one line.</summary>
        private class Recorder : IMC7plusExchange2
        {
            public List<string> Calls { get; } = new List<string>();

            /// <summary>
            /// Keeps only the operator, the condition, the condition flag and the negated flag. The
            /// other flags and every uid are dropped, so expected lines do not depend on them.
            /// </summary>
            public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag) =>
                Calls.Add($"{plusOperator} {condition} cc={condFlag} not={negatedFlag}");
            public void AddType(PlusType type) => Calls.Add($"type {type}");
            public void AddDirectNative(int uid, Scope scope, Location location, uint nr) => Calls.Add($"native {scope} {location} {nr}");
            public void AddDirectArea(int uid, Area area, uint offset) => Calls.Add($"area {area} {offset}");
            public void AddDirectDB(int uid, Area area, int dbNr, uint offset) => Calls.Add($"db {dbNr} {area} {offset}");
            public void AddImmediate(int uid, PlusType type, ulong constant) => Calls.Add($"imm {type} {constant}");
            /// <summary>
            /// Long immediates are recorded by type only; their bytes are not compared.
            /// </summary>
            public void AddImmediateLong(int uid, PlusType type, byte[] bytes) => Calls.Add($"long {type}");
            /// <summary>
            /// Both AddIndirect overloads record the same line, so these tests can't tell them
            /// apart.
            /// </summary>
            public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr) => Calls.Add("indirect");
            public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset) => Calls.Add("indirect");
        }

        [Fact]
        public void CompilesStatementsOfSeveralFamilies()
        {
            var recorder = new Recorder();
            var callees = new List<string>();
            var errors = new StringWriter();
            // The PRE_CALLEE_LIST section is not an instruction. Each entry reaches
            // CalleeListConsumer with its index, and nothing for it appears among the exchange
            // calls.
            var count = Assembler.Assembler.Compile(
                "PRE_CALLEE_LIST 'MyFc' BLOCK_FC 12, LW#16#1; 'Lib' BLOCK_SFB; END_PRE\n" +
                "LD_BOOL VIRTUAL SLOTBIT 0; A_BOOL VIRTUAL SLOTBIT 1; ST VIRTUAL SLOTBIT 2;\n" +
                "MOVE INT, 5, VIRTUAL SLOT16 3; MOVE REAL, 1.5, VIRTUAL SLOT32 4; MOVE TIME, T#1s, VIRTUAL SLOT32 5; MOVE WORD, W#16#FF, VIRTUAL SLOT16 6;\n" +
                "MOVE BOOL, DB 5 DBX [2.3], L[4.1];\n" +
                "ADD INT, VIRTUAL SLOT16 3, 2, VIRTUAL SLOT16 7;\n" +
                "LD_CMP GT, F_NOT, INT, VIRTUAL SLOT16 7, 10;\n" +
                "JMP F_COND, 1; LABEL 1;\n" +
                "CALL WORD, 0, BLOCK_FC 12;",
                new AssemblerOutput
                {
                    Exchanger = recorder,
                    ErrorWriter = errors,
                    CalleeListConsumer = (index, symbol, blockType, blockNumber, signature) => callees.Add($"{index} {symbol} {blockType} {blockNumber} {signature.Length}"),
                });

            Assert.Equal("", errors.ToString());
            Assert.Equal(0, count);
            // Plain integer literals arrive as ULINT immediates whatever the statement's type,
            // while REAL, TIME and WORD literals keep their type. So 1.5 is passed as its IEEE
            // single bits 0x3FC00000 = 1069547520, T#1s as 1000 and W#16#FF as 255. Bit addresses
            // are counted in bits: DB 5 DBX [2.3] becomes 2*8+3 = 19, and L[4.1] becomes 4*8+1 =
            // 33. F_NOT sets the negated flag and F_COND sets the condition flag.
            Assert.Equal(new[]
            {
                "LD_BOOL None cc=False not=False", "native VIRTUAL SLOTBIT 0",
                "A_BOOL None cc=False not=False", "native VIRTUAL SLOTBIT 1",
                "ST None cc=False not=False", "native VIRTUAL SLOTBIT 2",
                "MOVE None cc=False not=False", "type INT", "imm ULINT 5", "native VIRTUAL SLOT16 3",
                "MOVE None cc=False not=False", "type REAL", "imm REAL 1069547520", "native VIRTUAL SLOT32 4",
                "MOVE None cc=False not=False", "type TIME", "imm TIME 1000", "native VIRTUAL SLOT32 5",
                "MOVE None cc=False not=False", "type WORD", "imm WORD 255", "native VIRTUAL SLOT16 6",
                "MOVE None cc=False not=False", "type BOOL", "db 5 DBX 19", "area L 33",
                "ADD None cc=False not=False", "type INT", "native VIRTUAL SLOT16 3", "imm ULINT 2", "native VIRTUAL SLOT16 7",
                "LD_CMP GT cc=False not=True", "type INT", "native VIRTUAL SLOT16 7", "imm ULINT 10",
                "JMP None cc=True not=False", "imm ULINT 1",
                "LABEL None cc=False not=False", "imm ULINT 1",
                "CALL None cc=False not=False", "type WORD", "imm ULINT 0", "imm BLOCK_FC 12",
            }, recorder.Calls);
            // The signature LW#16#1 of MyFc gives 8 bytes. 'Lib' has no block number, which prints
            // as nothing between the two spaces, and it has an empty signature.
            Assert.Equal(new[] { "0 MyFc BLOCK_FC 12 8", "1 Lib BLOCK_SFB  0" }, callees);
        }

        [Fact]
        public void ARuleWithNullParametersOrAnUnknownConditionRuleAllowsNoRelation()
        {
            var errors = new Errors { errorStream = new StringWriter() };
            // Covers both a rule built with a null parameter array and a rule whose condition rule
            // names an unknown value.
            foreach (var rule in new[] { new StatementRule(PlusOperator.NOP, false, (DescribedParameter[])null), new StatementRule(PlusOperator.NOP, false, "unknown") })
            {
                Assert.True(rule.CheckStatement(new Statement(1, 1) { Operator = PlusOperator.NOP }, errors));
                // Either rule accepts the statement only while it carries no relation; setting EQ
                // makes the check fail.
                Assert.False(rule.CheckStatement(new Statement(1, 1) { Operator = PlusOperator.NOP, Condition = PlusCondition.EQ }, errors));
            }
        }

        [Fact]
        public void EveryMnemonicHasARule()
        {
            // Mnemonic tokens are taken to be the numbered range from NOP to GET_ERROR. A token in
            // that range whose grammar name is not a PlusOperator member makes Enum.Parse throw,
            // which fails the test.
            var first = Vocabulary.Instance.GetTokenNumber("NOP");
            var last = Vocabulary.Instance.GetTokenNumber("GET_ERROR");
            var missing = Vocabulary.Instance.Tokens.Where(t => t.Number >= first && t.Number <= last)
                .Where(t => StatementRuleCollection.Instance.GetRule(Enum.Parse<PlusOperator>(t.GrammarName)) == null);
            Assert.Empty(missing);
        }

        /// <summary>
        /// Each case gives the line and column where the single error is expected. The fourth case
        /// points at the literal 300 in column 12 of its second line, because 300 does not fit
        /// SINT.
        /// </summary>
        [Theory]
        [InlineData("NOP;\nMOVE INT, 5;", 2, 1)]                                 // operand count
        [InlineData("MOVE F_COND, INT, 5, VIRTUAL SLOT16 3;", 1, 1)]             // flag MOVE does not allow
        [InlineData("LD_CMP INT, VIRTUAL SLOT16 7, 10;", 1, 1)]                  // compare without relation
        [InlineData("MOVE SINT, 5, VIRTUAL SLOT8 1;\nMOVE SINT, 300, VIRTUAL SLOT8 1;", 2, 12)] // out of range
        public void ReportsOneErrorAndEmitsNothing(string text, int line, int col)
        {
            var recorder = new Recorder();
            var errors = new StringWriter();

            // Compile returns the number of errors. Even the valid statements before the error
            // leave no exchange calls.
            Assert.Equal(1, Assembler.Assembler.Compile(text, recorder, errors));
            Assert.StartsWith($"-- line {line} col {col}: ", errors.ToString());
            Assert.Empty(recorder.Calls);
        }
    }
}
