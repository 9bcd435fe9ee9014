/*
 * Replaces native operands whose scope is INDIRECT_VIRTUAL with an area operand at the
 * local-memory address that SpillVirtual returns for that slot. All other calls are forwarded
 * unchanged.
 */
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class SpillingRewriter : Forwarder
    {
        [NotNull]
        private ILocalMemory LocalMemory { get; }

        public SpillingRewriter([NotNull] IMC7plusExchange2 output, [NotNull] ILocalMemory localMemory)
            : base(output)
        {
            LocalMemory = localMemory;
        }

        public override void AddDirectNative(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope scope, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location location, uint nr)
        {
            if (scope == Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope.INDIRECT_VIRTUAL)
            {
                var newPtr = this.LocalMemory.SpillVirtual(new NativeSlot(scope, location, nr));
                // The replacement is forwarded with uid 0 instead of the original uid, with its
                // offset given in bits; the native operand itself is not forwarded.
                base.AddDirectArea(0, newPtr.Address.Area, (uint)newPtr.Address.Offset.OffsetBits);
                return;
            }
            base.AddDirectNative(uid, scope, location, nr);
        }
    }
}
