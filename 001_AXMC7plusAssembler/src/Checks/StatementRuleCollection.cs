/*
 * Builds one lookup table from each mc7plus operator to the StatementRule that validates its
 * statements, and hands rules out through GetRule on the shared Instance. The field initializer
 * puts in the typed entries first: MOVE, the four compare mnemonics and CALL. Each of these has a
 * type operand followed by values whose types are checked against it. The static constructor then
 * adds, through AnyOperands, a loose rule for every other listed operator, grouped by area, with a
 * condition rule of null, "rel" or "con". Table and rules are built once per type initialization
 * and are shared by every caller, since both live in static state.
 */
using System;
using System.Collections.Generic;
using AX.MC7plus.Assembler.Checks.Addressing;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using static AX.MC7plus.Assembler.Mc7Plus.PlusFlag;
using static Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType;
using static Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator;

namespace AX.MC7plus.Assembler.Checks
{
    /// <summary>
    /// A singleton container for all known statement rules.
    /// </summary>
    internal class StatementRuleCollection
    {
        /// <summary>
        /// The rules sit in a static table, so any instance would see the same data; Instance is
        /// the single access point for GetRule, which is an instance method.
        /// </summary>
        public static StatementRuleCollection Instance { get; } = new StatementRuleCollection();

        /// <summary>
        /// Every flag. CC (F_COND) makes a jump or a return conditional, so the typed data operations
        /// take every flag but that one.
        /// </summary>
        private const Mc7Plus.PlusFlag AllFlags = F_NOT | F_COND | F_ENO | F_WRITE | F_NOINT | F_STW, DataFlags = AllFlags & ~F_COND;

        /// <summary>
        /// Static field initializers run before the static constructor body, so these six typed
        /// entries are in the table before AnyOperands adds the rest. An operator may appear only
        /// once across this initializer and the constructor. Dictionary.Add throws on a duplicate
        /// key, which fails type initialization, so any later use of the class throws
        /// TypeInitializationException. Each rule here has the ellipsis off and three described
        /// parameters, so AddOperand numbers them 1, 2 and 3, and a statement must carry exactly
        /// three operands. CALL takes AllFlags and so accepts F_COND; MOVE and the compares take
        /// DataFlags, so CheckFlags rejects it.
        /// </summary>
        private static Dictionary<Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator, StatementRule>
            s_StatementRules =
                new Dictionary<Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator, StatementRule>
                {
                    // type, source and destination, both checked against the type
                    { MOVE, new StatementRule(MOVE, DataFlags, false, TypeParameter(), Value("in", "r"), Value("out", "w")) },
                    // a relation, the type and two values checked against it
                    { LD_CMP, CompareRule(LD_CMP) }, { A_CMP, CompareRule(A_CMP) }, { O_CMP, CompareRule(O_CMP) }, { X_CMP, CompareRule(X_CMP) },
                    // type, a value checked against it, and the block: an immediate, a DB access or a BLOCK native
                    { CALL, new StatementRule(CALL, AllFlags, false, TypeParameter(), Value("in", "r"), new DescribedParameter("block", false, RuleFactory.GetRule("block"))) },
                };

        /// <summary>
        /// The remaining mnemonics take any flags and any operands.
        /// </summary>
        static StatementRuleCollection()
        {
            // no operation
            AnyOperands(null, NOP);
            // bool logic and edges
            AnyOperands(null, LD_BOOL, LDN_BOOL, A_BOOL, AN_BOOL, O_BOOL, ON_BOOL, X_BOOL, XN_BOOL, NOT, SET_RLO, SET, CLR_RLO, CLR,
                ST, ST_BLOCK, STN, STN_BLOCK, S_BOOL, R_BOOL, ST_LD, A_ST, A_ST_LD, FP, FN, LD_FP, LDN_FP, LD_FN,
                LDN_FN, A_FP, AN_FP, A_FN, AN_FN, O_FP, ON_FP, O_FN, ON_FN, X_FP, XN_FP, X_FN, XN_FN, ST_FP, ST_FN);
            // move and select
            AnyOperands(null, MOVE_F, MOVE_BOOL, MOVE_N_BOOL, MOVE_BLOCK, MOVE_BOOL_BLOCK, FILL_BLOCK, FILL_BOOL_BLOCK, MOVE_ENDIAN,
                SEL, MUX, MUX_2, SWAP, XCHG, MOVE_AT, MOVE_MEM, GET_TYPE_INDEX, MOVE_INDEX);
            // pointers (NADDR)
            AnyOperands(null, NADDR_DIRECT, NADDR_INDEX, NADDR_DIRECT_GRANT, NADDR_INDEX_GRANT, NADDR, NADDR_GRANT, NADDR_GRANT_DB,
                NADDR_NIL, NADDR_NIL_IF, NADDR_AREF, NADDR_AREF2, NADDR_OFFSET, NADDR_AREA, NADDR_DB, NADDR_GRANT_LEN,
                NADDR48, NADDR48_GRANT, NADDR32, NADDR_ANY, NADDR_NENA, NADDR_GRANT_IF, SET_TYPE, SET_TYPE_INDEX,
                REGRANT_INSTANCE, NADDR_INSTANCE, NADDR_INSTANCE_DIRECT, NADDR_INSTANCE_INDEX, NADDR_FROM_TSL,
                NADDR_GRANT_BLOCK, NADDR_GRANT_BLOCK_INDEX, MOVE_NADDR, MOVE_NADDR_GRANT, MOVE_MREF, MOVE_AREF,
                MOVE_OFFSET, MOVE_AREA, MOVE_DBNO, MOVE_DBNO_2, MOVE_DBLEN, IS_DB_READONLY, IS_NIL, IS_GRANTED,
                IS_CLASSIC, CHECK_TYPE, CHECK_TYPE_INDEX, MOVE_TYPE, MOVE_GRANT_LEN, MOVE_NADDR_3, MOVE_NADDR_4,
                MOVE_NADDR_5, MOVE_NADDR_6, MOVE_NADDR_TO_TSL, MOVE_TYPE_INFO);
            // S5 timers and counters
            AnyOperands(null, LD_TIMER, LDN_TIMER, A_TIMER, AN_TIMER, O_TIMER, ON_TIMER, X_TIMER, XN_TIMER, SP, SE, SD, SS, SF,
                R_TIMER, FR_TIMER, LC_TIMER, LB_TIMER, LD_COUNTER, LDN_COUNTER, A_COUNTER, AN_COUNTER, O_COUNTER,
                ON_COUNTER, X_COUNTER, XN_COUNTER, CU, CD, S_COUNTER, R_COUNTER, FR_COUNTER, LC_COUNTER, LB_COUNTER);
            // IEC timers and counters
            AnyOperands(null, TON, TOF, TP, TA, R_TA, ET, PT, LD_Q, LDN_Q, A_Q, AN_Q, O_Q, ON_Q, X_Q, XN_Q, CU_IEC, CD_IEC, S_IEC,
                R_IEC, CV, PV);
            // arithmetic and math
            AnyOperands(null, ADD, SUB, MUL, DIV, MOD, POW_R, POW_I, ABS, NEG, MIN, MAX, LIMIT, NORMALIZE, SCALE, FRAC, SQRT, SQR,
                LOGN, EXP, SIN, COS, TAN, ASIN, ACOS, ATAN, CONVERT, ROUND, CEIL, FLOOR, TRUNC, CONVERT_TIME);
            // bitwise and shift
            AnyOperands(null, AND, OR, XOR, RL, RLQ, RR, RRQ, RL_A1, RR_A1, SL, SLQ, SR, SRQ, LD_BIT, ST_BIT, BIT, SET_BIT,
                FIND_FIRST_BIT_SET, GET_SLICE, SET_SLICE, SCATTER, GATHER);
            // compare, OK and IN
            AnyOperands(null, LD_OK, LDN_OK, A_OK, AN_OK, O_OK, ON_OK, X_OK, XN_OK, LD_IN, LDN_IN, A_IN, AN_IN, O_IN, ON_IN, X_IN,
                XN_IN);
            // classic
            AnyOperands(null, MOVE_CLASSIC, MODIV, DIV_CLASSIC, MUL_CLASSIC, SPLIT_AREF, COMBINE_AREF, ADD_AREF_CLASSIC);
            // status word
            AnyOperands(null, GET_STW, SET_STW);
            // labels and jumps
            AnyOperands(null, LABEL, JMP, JMP_BOOL, JL, LOOP_NE, LOOP_GT, JMP_IN, JMP_OUT, CHECK_SIGNATURE);
            // call and return
            AnyOperands(null, CALL_COIL, CALL_COIL_INSTANCE, CALL_INDEX, CALL_EXECUTE, CALL_EXECUTE_GLOBAL, CALL_FRAME_CLEAR, RET_RLO,
                RET_RLO_GLOBAL, RET, RET_GLOBAL, CALL_METHOD, CALL_METHOD_INDEX, CALL_VIRTUAL);
            // IF_LEV .. TCS
            AnyOperands(null, IF_LEV_GT, ELSIF_LEV_GT, IF_FAM_EQ, ELSIF_FAM_EQ, ELSE, ENDIF, CANNOT, BREAK, TCS, TCS_NOOP);
            // strings
            AnyOperands(null, STR_LEN, STR_LEFT, STR_RIGHT, STR_MID, STR_CONCAT, STR_INSERT, STR_DELETE, STR_REPLACE, STR_FIND,
                STR_CHAR, STR_COPY, STR_GET, STR_SET);
            // errors and stack
            AnyOperands(null, GET_ERRORID, THROW, THROW_IF, THROW_OP_IF, GET_STACK_DEPTH, GET_STACK_ENTRY, MOVE_STACK);
            // BBOOL
            AnyOperands(null, LD_BBOOL, LDN_BBOOL, A_BBOOL, AN_BBOOL, O_BBOOL, ON_BBOOL, X_BBOOL, XN_BBOOL, SET_BBOOL, CLR_BBOOL,
                ST_BBOOL, ST_BBOOL_BLOCK, STN_BBOOL, STN_BBOOL_BLOCK, S_BBOOL, R_BBOOL, ST_LD_BBOOL, A_ST_BBOOL,
                A_ST_LD_BBOOL, FP_BBOOL, FN_BBOOL, LD_FP_BBOOL, LDN_FP_BBOOL, LD_FN_BBOOL, LDN_FN_BBOOL, A_FP_BBOOL,
                AN_FP_BBOOL, A_FN_BBOOL, AN_FN_BBOOL, O_FP_BBOOL, ON_FP_BBOOL, O_FN_BBOOL, ON_FN_BBOOL, X_FP_BBOOL,
                XN_FP_BBOOL, X_FN_BBOOL, XN_FN_BBOOL, ST_FP_BBOOL, ST_FN_BBOOL, MOVE_BOOL_18, MOVE_BOOL_81,
                MOVE_BOOL_BLOCK_18, MOVE_BOOL_BLOCK_81, FILL_BBOOL_BLOCK, SEL_BBOOL, RLQ_BBOOL, RRQ_BBOOL, SLQ_BBOOL,
                SRQ_BBOOL, GET_BIT_BBOOL, SET_BIT_BBOOL, JMP_BBOOL, RET_BBOOL);
            // failsafe
            AnyOperands(null, F_SET_DSIG, F_GET_DSIG, F_AND_BOOL, F_OR_BOOL, F_XOR_BOOL, F_PROPAGATE, F_SCATTER, F_GATHER, F_ENCODE,
                F_ENCODE_BLOCK, F_NEGATION, F_ADD, F_SUB, F_MUL, F_TRMOVE, F_TRMOVE_BLOCK, F_CC_WO_IN, F_CC_IN_WO,
                F_CC_IN_DIN, F_CC_DIN_IN, F_CC_DWO_DIN, F_AND, F_OR, F_XOR, F_SR);
            // block arithmetic
            AnyOperands(null, ADD_BLOCK, SUB_BLOCK, MUL_BLOCK, DIV_BLOCK, AND_BLOCK, OR_BLOCK, XOR_BLOCK);
            // structs
            AnyOperands(null, MOVE_STRUCT, MOVE_STRUCT_INDEX, MOVE_STRUCT_DYNAMIC, MOVE_STRUCT_AT, MOVE_STRUCT_AT_INDEX,
                MOVE_STRUCT_AT_DYNAMIC, RESET_STRUCT, RESET_STRUCT_INDEX, RESET_STRUCT_DYNAMIC);
            // offsets, bounds and instances
            AnyOperands(null, ADDOFF, ADDOFF_GRANT, ADDOFF_TYPED, SET_BOUNDS, SET_TYPE_BOUNDS, SET_TYPE_BOUNDS_INDEX, MOVE_BOUND,
                MOVE_BOUNDS, REMAINING_ELEMENTS, REMAINING_ELEMENTS_BOOL, OFFSET_FOR_INDEX_INIT, OFFSET_FOR_INDEX,
                KEEP_GRANTED, OFFSET_FOR_INDEX_CHECK, OFFSET_FOR_INDEX_INIT_2, OFFSET_FOR_INDEX_2, MOVE_INSTANCE,
                MOVE_INSTANCE_MERGE, MOVE_INSTANCE_SPLIT);
            // system
            AnyOperands(null, PERFORMANCE_COUNTER, PERFORMANCE_FREQUENCY, RUNTIME, INC_REF, LOCK, UNLOCK, STATION, CRC16, CRC24,
                CRC32, INTERLOCK, SUPERVISION, FIND, MOVE_SIGNATURE, NOP_FF, GET_ERROR);
            // a relation
            AnyOperands("rel", JMP_CMP, JMP_CMP_IN, LD_CMP_STR, A_CMP_STR, O_CMP_STR, X_CMP_STR, F_CMP, LD_CMP_STRUCT, A_CMP_STRUCT,
                O_CMP_STRUCT, X_CMP_STRUCT, LD_CMP_STRUCT_INDEX, A_CMP_STRUCT_INDEX, O_CMP_STRUCT_INDEX,
                X_CMP_STRUCT_INDEX, LD_CMP_STRUCT_DYNAMIC, A_CMP_STRUCT_DYNAMIC, O_CMP_STRUCT_DYNAMIC,
                X_CMP_STRUCT_DYNAMIC);
            // a status condition
            AnyOperands("con", LD_STW, A_STW, O_STW, X_STW, JMP_STW);
        }

        /// <summary>
        /// Registers a loose rule for each given operator: all flags, ellipsis on, and one
        /// described parameter named "operand". The StatementRule constructor sets both counts to 1
        /// through AddOperand, and the object initializer then lowers MinOperandCount to 0. With
        /// the ellipsis set, CheckStatement's count test can never fail, so 0, 1 or 5 operands all
        /// pass the count. In CheckOperands, operand 1 finds the parameter by number, and later
        /// operands whose numbers have no entry fall back to the last matched number, here 1.
        /// </summary>
        private static void AnyOperands(string conditionRule, params PlusOperator[] operations)
        {
            // A null conditionRule leaves Conditions empty, so CheckCondition then rejects any
            // statement whose Condition is not the default value. "rel" and "con" select the
            // relation list or the status-condition list held in StatementRule.
            foreach (var operation in operations)
                s_StatementRules.Add(operation, new StatementRule(operation, AllFlags, true, conditionRule, new DescribedParameter("operand")) { MinOperandCount = 0 });
        }

        /// <summary>
        /// Shared by LD_CMP, A_CMP, O_CMP and X_CMP: DataFlags, relation conditions from "rel",
        /// then the type operand and two read values. Both values look at operand index 0, where
        /// the type operand sits. The mode given to TypeOperandRefRule is the direction "r" or "w",
        /// and TypeCheckRule reacts only to the mode "array", so these operands get no array
        /// leniency.
        /// </summary>
        private static StatementRule CompareRule(PlusOperator operation) =>
            new StatementRule(operation, DataFlags, false, "rel", TypeParameter(), Value("in1", "r"), Value("in2", "r"));

        /// <summary>
        /// The type operand is checked by a TypeOperandRule in mode "type" that receives every
        /// PlusType member, so the table itself puts no limit on which type a statement names. Each
        /// call builds a fresh DescribedParameter. This matters because AddOperand writes the
        /// operand number into the object, and a shared one would take the numbering of whichever
        /// rule added it last.
        /// </summary>
        private static DescribedParameter TypeParameter() =>
            new DescribedParameter("type", false, new TypeOperandRule("type", Enum.GetValues<PlusType>()));

        /// <summary>
        /// A value operand of the given direction whose type is checked against the type operand in front.
        /// </summary>
        private static DescribedParameter Value(string name, string direction) =>
            new DescribedParameter(name, false, DirectionRule.GetRule(direction), new TypeOperandRefRule(direction, 0));

        /// <summary>
        /// Returns null for an operator with no entry, since TryGetValue leaves the out value at
        /// its default. A caller has to treat null as "no rule" before calling CheckStatement on
        /// the result.
        /// </summary>
        public StatementRule GetRule(Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator operation)
        {
            s_StatementRules.TryGetValue(operation, out var rule);
            return rule;
        }
    }
}
