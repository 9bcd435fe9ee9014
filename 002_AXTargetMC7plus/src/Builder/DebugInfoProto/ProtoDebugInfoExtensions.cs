/*
 * Converts MC7plus target enums and value addresses into their debug-info protobuf counterparts,
 * and wraps debug record ids in the DebugInfoRef value type. Each enum mapping is a switch that
 * throws ArgumentOutOfRangeException for any member without a case, so a newly added enum member
 * needs a case here before its debug info can be written. The IMC7PlusValue conversion picks one
 * of three callbacks by the value's runtime type, so callers decide which field of their own
 * record gets filled. DebugInfoRef and Ref convert both ways by id alone.
 */
using System;
using AX.Target.MC7plus;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory;
using AX.Simatic.DebugInfo.Format;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    /// <summary>
    /// A default-constructed value has Id 0, which IsNull reports as "no record". Callers check
    /// this to decide whether a type's record still has to be created.
    /// </summary>
    internal readonly struct DebugInfoRef {
        private long Id { get; }

        public DebugInfoRef(long id) => Id = id;

        public long GetId() => Id;

        public bool IsNull() => Id == 0;
    }

    internal static class ProtoExtensions {
        /// <summary>
        /// Several locations collapse into one slot kind. Accu and Accumulator both give
        /// Accumulator, and the seven width locations from Bit to Address all give Address.
        /// </summary>
        public static DINativeAddress.Types.SlotKind ToProto(this Location slotLocation) {
            switch (slotLocation) {
                // The pointer slot holds the accumulator state (see NativeSlot.GetSpillBitSize).
                case Location.Accu:
                case Location.Accumulator:
                    return DINativeAddress.Types.SlotKind.Accumulator;
                // Value slots are numbered per width class, which the variable's type gives.
                case Location.Bit:
                case Location.Byte:
                case Location.Word:
                case Location.DWord:
                case Location.LWord:
                case Location.Real:
                case Location.Address:
                    return DINativeAddress.Types.SlotKind.Address;
                case Location.AddressRegister:
                    return DINativeAddress.Types.SlotKind.AddressRegister;
                case Location.BlockNumber:
                    return DINativeAddress.Types.SlotKind.BlockNumber;
                case Location.BlockStatus:
                    return DINativeAddress.Types.SlotKind.BlockStatus;
                case Location.DoubleAccumulator:
                    return DINativeAddress.Types.SlotKind.DoubleAccumulator;
                case Location.ResultBits:
                    return DINativeAddress.Types.SlotKind.ResultBits;
                case Location.StatusWord:
                    return DINativeAddress.Types.SlotKind.StatusWord;
                case Location.LockKey:
                    return DINativeAddress.Types.SlotKind.LockKey;
                default:
                    throw new ArgumentOutOfRangeException(nameof(slotLocation), slotLocation, null);
            }
        }

        /// <summary>
        /// None and Mc7Plus both map to CurrentScope, so a reader of the debug info cannot tell
        /// them apart.
        /// </summary>
        public static DINativeAddress.Types.SlotScope ToProto(this Scope slotScope) {
            switch (slotScope) {
                case Scope.None:
                case Scope.Mc7Plus:
                    return DINativeAddress.Types.SlotScope.CurrentScope;
                case Scope.Caller:
                    return DINativeAddress.Types.SlotScope.CallingScope;
                case Scope.Inner:
                    return DINativeAddress.Types.SlotScope.InnerScope;
                case Scope.ProcessImage:
                    return DINativeAddress.Types.SlotScope.ProcessImageScope;
                default:
                    throw new ArgumentOutOfRangeException(nameof(slotScope), slotScope, null);
            }
        }

        /// <summary>
        /// Only these seven areas have a mapping, and any other area throws. ProtoDebugScope writes
        /// direct addresses for only three of them.
        /// </summary>
        public static DIDirectAddress.Types.AddressArea ToProto(this Area area) {
            switch (area) {
                case Area.Local:
                    return DIDirectAddress.Types.AddressArea.Local;
                case Area.DirectMem10Ext:
                    return DIDirectAddress.Types.AddressArea.ProtectedGloablMemory;
                case Area.DirectMem12Ext:
                    return DIDirectAddress.Types.AddressArea.GlobalMemory;
                case Area.DirectMem5Ext:
                    return DIDirectAddress.Types.AddressArea.WorkingMemory;
                case Area.DirectMisc2Ext:
                    return DIDirectAddress.Types.AddressArea.DataBlockLocal;
                case Area.DirectMisc0Ext:
                    return DIDirectAddress.Types.AddressArea.DataBlockGlobal;
                case Area.IndirectDBPtr:
                    return DIDirectAddress.Types.AddressArea.IndirectDataBlockPointer;
                default:
                    throw new ArgumentOutOfRangeException(nameof(area), area, null);
            }
        }

        /// <summary>
        /// Only OB, DB and FC have a mapping; any other block type throws.
        /// </summary>
        public static DIBlock.Types.BlockType ToProto(this BlockType blockType) {
            switch (blockType) {
                case BlockType.OB:
                    return DIBlock.Types.BlockType.Ob;
                case BlockType.DB:
                    return DIBlock.Types.BlockType.Db;
                case BlockType.FC:
                    return DIBlock.Types.BlockType.Fc;
                default:
                    throw new ArgumentOutOfRangeException(nameof(blockType), blockType, null);
            }
        }

        /// <summary>
        /// DirectArea and Pointer both produce a direct address, but they take the offset from
        /// different places: DirectArea.Offset itself, or Pointer.Address.Offset.OffsetBits.
        /// NativeSlot produces a native address, and IndirectConst produces a native pointer slot
        /// plus a bit offset.
        /// </summary>
        public static void ToProto(this IMC7PlusValue value, Action<DIDirectAddress> setDirectAddress, Action<DINativeAddress> setNativeAddress, Action<DIIndirectConst>? setIndirectConst = null) {
            switch (value) {
                case DirectArea directArea:
                    setDirectAddress(new DIDirectAddress {
                        Area = directArea.Area.ToProto(),
                        Offset = directArea.Offset
                    });
                    break;
                case Pointer pointer:
                    setDirectAddress(new DIDirectAddress {
                        Area = pointer.Address.Area.ToProto(),
                        Offset = pointer.Address.Offset.OffsetBits
                    });
                    break;
                case NativeSlot nativeSlot:
                    setNativeAddress(new DINativeAddress {
                        SlotKind = nativeSlot.Location.ToProto(),
                        SlotScope = nativeSlot.Scope.ToProto(),
                        Number = nativeSlot.Number
                    });
                    break;
                case IndirectConst indirectConst:
                    // setIndirectConst defaults to null, so a caller that may receive an
                    // IndirectConst value has to pass it.
                    setIndirectConst!(new DIIndirectConst {
                        Pointer = new DINativeAddress {
                            SlotKind = indirectConst.Pointer.Location.ToProto(),
                            SlotScope = indirectConst.Pointer.Scope.ToProto(),
                            Number = indirectConst.Pointer.Number,
                        },
                        BitOffset = indirectConst.Offset
                    });
                    break;
                default:
                    // Every other value kind lands here, and so does a null value, because null
                    // matches none of the type patterns.
                    throw new BuilderException($"Invalid data address '{value}' for variable debug info.");
            }
        }

        /// <summary>
        /// Only the id crosses over, so the two conversions round-trip. A DebugInfoRef with id 42
        /// becomes a Ref with Id 42 and turns back into the same DebugInfoRef.
        /// </summary>
        public static Ref ToProto(this DebugInfoRef @ref) => new Ref {
            Id = @ref.GetId()
        };

        public static DebugInfoRef FromProto(this Ref @ref) => new DebugInfoRef(@ref.Id);
    }
}
