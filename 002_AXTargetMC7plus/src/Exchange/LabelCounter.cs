/*
 * Forwards every call unchanged while recording the largest immediate constant given as an operand
 * of a jump instruction. That value is exposed as MaxLabelNumber, which stays 0 if no jump had
 * one.
 */
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class LabelCounter : Forwarder
    {
        private bool Active { get; set; }

        public LabelCounter(IMC7plusExchange2 output)
            : base(output)
        {
        }

        public uint MaxLabelNumber { get; private set; }

        public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            // Active applies only to the operands of the current instruction, until the next
            // BeginInstruction replaces it.
            Active = plusOperator == PlusOperator.POPE_Jump;
            base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }

        public override void AddImmediate(int uid, PlusType type, ulong constant)
        {
            // Keeps the maximum: jumps with immediates 3 and then 7 leave 7.
            if (Active && MaxLabelNumber < constant)
            {
                MaxLabelNumber = (uint) constant;
            }

            base.AddImmediate(uid, type, constant);
        }
    }
}
