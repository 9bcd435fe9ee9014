/*
 * Describes a typed pointer to a pointee type with no memory layout of its own. It reports Void
 * for every PlusType query, false for every category test, and Register as its location. Its
 * debug-info reference is a plain settable property; reference types created from it read this
 * property lazily.
 */
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Diagnostics;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern {
    [DebuggerDisplay("Pointer: {Name}")]
    internal class MC7plusPointerType : IMC7plusType {
        public MC7plusPointerType(in FullyQualifiedName name, [NotNull] IMC7plusType pointee) {
            this.Name = name;
            this.Pointee = pointee;
        }

        [NotNull]
        public IMC7plusType Pointee { get; }
        public FullyQualifiedName Name { get; }

        public IMemoryInitializer DefaultInitializer => NullInitializer.Instance;
        /// <summary>
        /// Reference types built by FromPointerType read this value on every get, so setting it
        /// later updates them as well.
        /// </summary>
        public DebugInfoRef TypeDebugInfoRef { get; set; }

        public PlusType AdditivePlusType => PlusType.Void;
        public bool IsImmediateCodable => false;
        public PlusType PlusType => PlusType.Void;

        public bool IsAnyBit => false;
        public bool IsAnyReal => false;
        public bool IsAnyInt => false;
        public bool IsAnyChar => false;
        public bool IsComplex => false;

        public PlusType UnorderedPlusType => PlusType.Void;
        public PlusType OrderedPlusType => PlusType.Void;

        /// <summary>
        /// A pointer has no size of its own, so any code that asks for it gets a BuilderException
        /// naming the pointer.
        /// </summary>
        public uint BitSize {
            get { throw new BuilderException($"Cannot get bit size of the pointer {Name}."); }
        }
        public Location Location => Location.Register;

        IInitializer IType.DefaultInitializer => DefaultInitializer;
    }
}
