/*
 * Defines one shared record layout for an array of up to six dimensions: a DINT dimension count at
 * bit 0, followed by six lower/upper bound pairs. The static constructor builds every member at a
 * fixed bit offset before it creates the single instance and gives it its body. GetBounds maps a
 * zero-based dimension index to the matching bound pair.
 */
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using JetBrains.Annotations;
using System.Diagnostics;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    [DebuggerDisplay("{Name}")]
    internal partial class MC7plusArrayBounds : PredeclaredStruct
    {
        /// <summary>
        /// Thirteen DINTs are one count plus six dimensions of two DINTs each, so StaticBitSize is
        /// 13 × 32 = 416 bits.
        /// </summary>
        public const uint CountDINTs = 13;
        public const uint StaticBitSize = CountDINTs * 32;

        private MC7plusArrayBounds() : base("$ArrayBounds") { }

        public static MC7plusArrayBounds Instance { get; }

        static MC7plusArrayBounds()
        {
            DimensionCount = new MC7plusTypeMember("DimensionCount",
                new MC7plusType(DOL.PlusType.DInt, 32U), 0, 32, NullInitializer.Instance);

            // Bound pair k (zero-based) starts at (2k + 1) × 32 bits: the first starts right after
            // the count at bit 32, and the sixth starts at 352 and ends at 416.
            BoundsDim1 = new MC7plusTypeMember("BoundsDim1",
                MC7plusOneDimBounds.New(), 32, 2 * 32, NullInitializer.Instance);

            BoundsDim2 = new MC7plusTypeMember("BoundsDim2",
                MC7plusOneDimBounds.New(), 3 * 32, 2 * 32, NullInitializer.Instance);

            BoundsDim3 = new MC7plusTypeMember("BoundsDim3",
                MC7plusOneDimBounds.New(), 5 * 32, 2 * 32, NullInitializer.Instance);

            BoundsDim4 = new MC7plusTypeMember("BoundsDim4",
                MC7plusOneDimBounds.New(), 7 * 32, 2 * 32, NullInitializer.Instance);

            BoundsDim5 = new MC7plusTypeMember("BoundsDim5",
                MC7plusOneDimBounds.New(), 9 * 32, 2 * 32, NullInitializer.Instance);

            BoundsDim6 = new MC7plusTypeMember("BoundsDim6",
                MC7plusOneDimBounds.New(), 11 * 32, 2 * 32, NullInitializer.Instance);

            // The members must already be assigned here, because the array below reads the static
            // properties; SetBody then fixes the instance's total size at StaticBitSize.
            Instance = new MC7plusArrayBounds();
      
            IReadOnlyList<IMC7plusTypeMember> members = new[]
            {
                DimensionCount,
                BoundsDim1, BoundsDim2, BoundsDim3, BoundsDim4, BoundsDim5, BoundsDim6
            };
            Instance.SetBody(members, StaticBitSize);
            Instance.DefaultInitializer = NullInitializer.Instance;
        }

        public override DOL.PlusType PlusType => DOL.PlusType.None;

        [NotNull]
        public static IMC7plusTypeMember DimensionCount { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim1 { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim2 { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim3 { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim4 { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim5 { get; }

        [NotNull]
        public static IMC7plusTypeMember BoundsDim6 { get; }

        public override uint BitSize => StaticBitSize;

        [NotNull]
        public static IMC7plusTypeMember GetBounds(int index)
        {
            // Index 0 selects the first dimension, so a three-dimensional array uses indices 0 to
            // 2, although any index up to 5 returns a member; anything outside 0–5 throws
            // ArgumentOutOfRangeException.
            switch (index)
            {
                case 0:
                    return BoundsDim1;
                case 1:
                    return BoundsDim2;
                case 2:
                    return BoundsDim3;
                case 3:
                    return BoundsDim4;
                case 4:
                    return BoundsDim5;
                case 5:
                    return BoundsDim6;
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
