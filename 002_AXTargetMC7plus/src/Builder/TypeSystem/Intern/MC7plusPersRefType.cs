/*
 * Describes a reference type named "REF_TO <pointee>" as a fixed 128-bit struct with four members.
 * Signature takes bits 0–63, Area bits 64–71, BlockNumber bits 80–95 and Offset bits 96–127; no
 * member covers bits 72–79. The four member descriptors are static, so every instance shares them.
 * The debug-info reference is held as a delegate: for instances built from a pointer type it reads
 * that pointer's current reference on every get.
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
    internal partial class MC7plusPersRefType : PredeclaredStruct {
        public const uint StaticBitSize = 128u;

        /// <summary>
        /// Only the pointee is recorded here; the member layout is set afterwards by the New
        /// factory.
        /// </summary>
        protected MC7plusPersRefType([NotNull] IMC7plusType pointee, [NotNull] Func<DebugInfoRef> debugInfoRef) : base($"REF_TO {pointee.Name}") {
            Pointee = pointee;
            DebugInfoRef = debugInfoRef;
        }

        [NotNull]
        protected Func<DebugInfoRef> DebugInfoRef { get; set; }

        [NotNull]
        public static MC7plusPersRefType New([NotNull] IMC7plusType pointee) {
            // Starts with a delegate that returns the default DebugInfoRef until a value is
            // assigned.
            var t = new MC7plusPersRefType(pointee, () => default(DebugInfoRef));
            t.SetBody(new IMC7plusTypeMember[] { Signature, Area, BlockNumber, Offset }, StaticBitSize);
            t.DefaultInitializer = NullInitializer.Instance;
            return t;
        }

        /// <summary>
        /// Reads pointerType.TypeDebugInfoRef lazily, so a reference assigned to the pointer later
        /// is still seen here.
        /// </summary>
        public static MC7plusPersRefType FromPointerType([NotNull] MC7plusPointerType pointerType) {
            var t = New(pointerType.Pointee);
            t.DebugInfoRef = () => pointerType.TypeDebugInfoRef;

            return t;
        }

        public override PlusType PlusType => PlusType.Offset;

        [NotNull]
        public static IMC7plusTypeMember Signature { get; } = new MC7plusTypeMember(
            "Signature",
            new MC7plusType(PlusType.LWord, 64),
            0,
            64,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember Area { get; } = new MC7plusTypeMember(
            "Area",
            new MC7plusType(PlusType.Byte, 8),
            64,
            8,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember BlockNumber { get; } = new MC7plusTypeMember(
            "BlockNumber",
            new MC7plusType(PlusType.Int, 16),
            80,
            16,
            NullInitializer.Instance);

        [NotNull]
        public static IMC7plusTypeMember Offset { get; } = new MC7plusTypeMember(
            "Offset",
            new MC7plusType(PlusType.DInt, 32),
            96,
            32,
            NullInitializer.Instance);


        public override uint BitSize => StaticBitSize;

        /// <summary>
        /// Assigning a value replaces any lazy link to a pointer type with that fixed value.
        /// </summary>
        public override DebugInfoRef TypeDebugInfoRef {
            get => DebugInfoRef();
            set => DebugInfoRef = () => value;
        }

        [NotNull]
        public IMC7plusType Pointee { get; }
    }
}
