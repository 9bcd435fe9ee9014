/*
 * Passes every exchange call through unchanged while noting which local slots the instructions
 * use, then builds the block's call-signature record from those numbers. For each local-scope
 * operand, whether direct or reached through a pointer, the highest slot number seen for its
 * location sets that location's count. A count therefore means "slots 0 to n-1 are needed", not
 * how many uses occurred. CreateBinarySignature reads the counts as they stand, so it reflects
 * only the calls forwarded before it. Counts only ever grow, and nothing resets them.
 */
using System;
using AX.Target.MC7plus.Writer;
using BlockSignature = AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class CallSignatureLocalDataCollector : Forwarder
    {
        public CallSignatureLocalDataCollector([NotNull] IMC7plusExchange2 output)
            : base(output)
        {
        }

        /// <summary>
        /// Each count is one more than the highest local slot number seen for that location, or 0
        /// if none was seen.
        /// </summary>
        public byte LocalBitCount { get; private set; }
        public byte LocalSlot8Count { get; private set; }
        public byte LocalSlot16Count { get; private set; }
        public byte LocalSlot32Count { get; private set; }
        public byte LocalSlot64Count { get; private set; }
        public byte LocalSlotRealCount { get; private set; }
        public byte LocalNativePointerCount { get; private set; }

        /// <summary>
        /// Only the local counts and NenaLocalArea come from collected data. Every other field is a
        /// fixed value.
        /// </summary>
        [NotNull]
        public BlockSignature.CallSignatureData CreateBinarySignature(uint tslSizeBits, [NotNull] byte[] signature)
        {
            // Rounds the bit size up to whole 64-bit units before it is turned into bytes.
            // Example: 100 bits becomes 128, giving a NenaLocalArea of 16.
            var tslSizeBitsAligned = AlignTo64(tslSizeBits);

            return new BlockSignature.CallSignatureData
            {
                FunctionSignature = signature,

                FrameLength = 0x28,
                MethodCount = 1,

                BlockBitCount = 0,
                BlockSlot8Count = 0,
                BlockSlot16Count = 0,
                BlockSlot32Count = 0,
                BlockSlot64Count = 0,
                BlockSlotRealCount = 0,
                BlockNativePointerCount = 0,

                NenaLocalArea = (ushort)(tslSizeBitsAligned / 8),

                LocalBitCount = LocalBitCount,
                LocalSlot8Count = LocalSlot8Count,
                LocalSlot16Count = LocalSlot16Count,
                LocalSlot32Count = LocalSlot32Count,
                LocalSlot64Count = LocalSlot64Count,
                LocalSlotRealCount = LocalSlotRealCount,
                LocalNativePointerCount = LocalNativePointerCount,

                ClassicLocalArea = 0,
                ClassicInstanceSize = 0,
                ReturnedPointerCount = 0,
                BlockSlotReal32Count = 0,
                BlockSlotReal64Count = 0,
            };
        }

        /// <summary>
        /// Counts a local operand before forwarding it. Counting happens even when the base class
        /// is skipping the current instruction's operands.
        /// </summary>
        public override void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            if (scope == Scope.PSCO_Local)
            {
                AddDirectNativeLocal(location, nr);
            }

            base.AddDirectNative(uid, scope, location, nr);
        }

        /// <summary>
        /// A local pointer register counts as a native-pointer slot. A local slot reached through
        /// the pointer counts under its own location, and both can apply to one operand.
        /// </summary>
        public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            if (ptrScope == Scope.PSCO_Local)
            {
                AddDirectNativeLocal(Location.PLOC_NativePointer, ptrNr);
            }

            if (slotScope == Scope.PSCO_Local)
            {
                AddDirectNativeLocal(slotLocation, slotNr);
            }

            base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
        }

        public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            if (ptrScope == Scope.PSCO_Local)
            {
                AddDirectNativeLocal(Location.PLOC_NativePointer, ptrNr);
            }

            base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
        }

        private void AddDirectNativeLocal(Location location, uint nr)
        {
            // Slot number nr needs nr + 1 slots, so slot 4 gives a count of 5. Math.Max keeps the
            // largest count across all calls.
            var localCount = (byte) (nr + 1);
            switch (location)
            {
                case Location.PLOC_NativePointer:
                    LocalNativePointerCount = Math.Max(LocalNativePointerCount, localCount);
                    break;

                case Location.PLOC_Bit:
                    LocalBitCount = Math.Max(LocalBitCount, localCount);
                    break;
                case Location.PLOC_Byte:
                    LocalSlot8Count = Math.Max(LocalSlot8Count, localCount);
                    break;
                case Location.PLOC_Word:
                    LocalSlot16Count = Math.Max(LocalSlot16Count, localCount);
                    break;
                case Location.PLOC_DWord:
                    LocalSlot32Count = Math.Max(LocalSlot32Count, localCount);
                    break;
                case Location.PLOC_QWord:
                    LocalSlot64Count = Math.Max(LocalSlot64Count, localCount);
                    break;
                case Location.PLOC_Real:
                    LocalSlotRealCount = Math.Max(LocalSlotRealCount, localCount);
                    break;

                // Any other location throws before the operand reaches the base class, so the call
                // is not forwarded.
                default:
                    throw new ArgumentException($"{location} not handled");
            }
        }

        private uint AlignTo64(uint tslSizeBits)
        {
            const ulong length = 64;
            // Addition binds tighter than &, so this is (bits + 63) with the low six bits cleared.
            return (uint) (tslSizeBits + length - 1 & ~(length - 1));
        }
    }
}
