/*
 * Extends the 128-bit reference layout with the dimension count and six bound pairs for a
 * reference to an unbound array. DimensionCount takes bits 128–159, and BoundsDim1 through
 * BoundsDim6 follow as 64-bit blocks starting at bits 160, 224, 288, 352, 416 and 480. The last
 * one ends at bit 543, giving a total of 128 + 32 + 6 × 64 = 544 bits. GetBounds maps a zero-based
 * dimension index to its bound member.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System;
using System.Diagnostics;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern {
    [DebuggerDisplay("{Name}")]
    internal class MC7plusPersRefUnboundArrayType : MC7plusPersRefType {
        [NotNull]
        public static MC7plusPersRefUnboundArrayType New([NotNull] MC7plusUnboundArray pointee) {
            // Inside this class StaticBitSize resolves to the hiding 544, so SetBody gets the full
            // padded size, not the base value of 128.
            var t = new MC7plusPersRefUnboundArrayType(pointee, () => default(DebugInfoRef));
            var members = new IMC7plusTypeMember[] {
                Signature,
                Area,
                BlockNumber,
                Offset,
                DimensionCount,
                BoundsDim1,
                BoundsDim2,
                BoundsDim3,
                BoundsDim4,
                BoundsDim5,
                BoundsDim6
            };
            t.SetBody(members, StaticBitSize);
            t.DefaultInitializer = NullInitializer.Instance;
            return t;
        }

        public static MC7plusPersRefUnboundArrayType FromPointerType([NotNull] MC7plusPointerType pointerType) {
            // The pointee must be an MC7plusUnboundArray; any other pointee throws
            // BuilderException.
            var pointerTypePointee = pointerType.Pointee as MC7plusUnboundArray;
            if (pointerTypePointee == null) {
                throw new BuilderException($"Cannot create {nameof(MC7plusPersRefUnboundArrayType)} from {pointerType}.");
            }

            var t = New(pointerTypePointee);
            // Links the debug reference lazily to the pointer type, just as the base
            // FromPointerType does.
            t.DebugInfoRef = () => pointerType.TypeDebugInfoRef;

            return t;
        }

        private MC7plusPersRefUnboundArrayType([NotNull] MC7plusUnboundArray pointee, [NotNull] Func<DebugInfoRef> debugInfoRef) : base(pointee, debugInfoRef) {
        }

        public override PlusType PlusType => PlusType.Offset;

        /// <summary>
        /// The offsets below use MC7plusPersRefType.StaticBitSize explicitly, which is 128, and not
        /// the hiding 544 declared in this class.
        /// </summary>
        [NotNull]
        public static IMC7plusTypeMember DimensionCount { get; } = new MC7plusTypeMember(
            "DimensionCount",
            new MC7plusType(PlusType.UDInt, 32),
            MC7plusPersRefType.StaticBitSize,
            32,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim1 { get; } = new MC7plusTypeMember(
            "BoundsDim1",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 32,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim2 { get; } = new MC7plusTypeMember(
            "BoundsDim2",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 96,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim3 { get; } = new MC7plusTypeMember(
            "BoundsDim3",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 160,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim4 { get; } = new MC7plusTypeMember(
            "BoundsDim4",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 224,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim5 { get; } = new MC7plusTypeMember(
            "BoundsDim5",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 288,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BoundsDim6 { get; } = new MC7plusTypeMember(
            "BoundsDim6",
            MC7plusOneDimBounds.New(),
            MC7plusPersRefType.StaticBitSize + 352,
            64,
            NullInitializer.Instance);

        /// <summary>
        /// Takes a zero-based index: for example, 2 returns BoundsDim3 at bit 288. Any index
        /// outside 0–5 throws ArgumentOutOfRangeException.
        /// </summary>
        [NotNull]
        public static IMC7plusTypeMember GetBounds(int index) {
            IMC7plusTypeMember TypeMember;
            switch (index) {
                case 0:
                    TypeMember = BoundsDim1;
                    break;
                case 1:
                    TypeMember = BoundsDim2;
                    break;
                case 2:
                    TypeMember = BoundsDim3;
                    break;
                case 3:
                    TypeMember = BoundsDim4;
                    break;
                case 4:
                    TypeMember = BoundsDim5;
                    break;
                case 5:
                    TypeMember = BoundsDim6;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
            return TypeMember;
        }


        public override uint BitSize => StaticBitSize;

        /// <summary>
        /// Hides the base constant, so code that names MC7plusPersRefType.StaticBitSize still gets
        /// 128.
        /// </summary>
        public static new uint StaticBitSize => 544;
    }
}
