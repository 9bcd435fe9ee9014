/*
 * Removes instructions whose operator is POPE_BeginAS, POPE_EndAS or POPE_BeginSf from the stream,
 * together with their operands, and forwards all others.
 */
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class NonCodableFilter : Forwarder
    {
        public NonCodableFilter([NotNull] IMC7plusExchange2 output)
            : base(output)
        {
        }

        public override void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            // The begin call is not forwarded, and SkipOnce makes the base drop the following
            // operand calls until the next instruction begins. Because the base is bypassed,
            // CurrentOperandIndex is not reset for the dropped instruction.
            if (plusOperator == PlusOperator.POPE_BeginAS || plusOperator == PlusOperator.POPE_EndAS || plusOperator == PlusOperator.POPE_BeginSf)
            {
                SkipOnce();
                return;
            }

            base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }
    }
}
