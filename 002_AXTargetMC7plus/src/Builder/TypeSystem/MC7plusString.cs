/*
 * Describes a fixed-length string type built over a character type. A Char element makes it an
 * ASCII string and a WChar element makes it a Unicode string; any other element type throws in the
 * constructor. Its storage is two character units more than MaxLength.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// A fixed size string type.
    /// </summary>
    internal class MC7plusString : IMC7plusString
    {
        public FullyQualifiedName Name { get; }

        public MC7plusString(in FullyQualifiedName name, IMC7plusType charType, uint maxLength)
        {
            switch (charType.PlusType)
            {
                case PlusType.Char:
                    PlusType = PlusType.StringAscii;
                    break;
                case PlusType.WChar:
                    PlusType = PlusType.StringUnicode;
                    break;
                default:
                    // Thrown before any property is assigned, so no partly built instance escapes.
                    throw new BuilderException($"Unsupported string char type {charType.PlusType}.");
            }

            Name = name;
            CharType = charType;
            MaxLength = maxLength;
        }

        public IMC7plusType CharType { get; }
        /// <summary>
        /// Decided by the element's bit size, not by the PlusType chosen in the constructor.
        /// </summary>
        public bool IsWideString => CharType.BitSize == 16;
        public uint MaxLength { get; }
        public bool IsImmediateCodable => false;
        public PlusType PlusType { get; }
        public bool IsAnyBit => false;
        public bool IsAnyReal => false;
        public bool IsAnyInt => false;
        /// <summary>
        /// False even though the elements are characters, because the string itself is not a
        /// character type.
        /// </summary>
        public bool IsAnyChar => false;
        public bool IsComplex => true;
        public PlusType UnorderedPlusType => PlusType.Undefined;
        /// <summary>
        /// Only the ordered category reports the string's own PlusType; the unordered and additive
        /// categories are Undefined.
        /// </summary>
        public PlusType OrderedPlusType => PlusType;
        public PlusType AdditivePlusType => PlusType.Undefined;
        /// <summary>
        /// For example, 8-bit characters with MaxLength 10 give (2 + 10) * 8 = 96 bits.
        /// </summary>
        public uint BitSize => (2 + MaxLength) * CharType.BitSize;
        public Location Location => Location.Allocated;
        /// <summary>
        /// Not set by the constructor; it stays null until assigned from outside.
        /// </summary>
        public IMemoryInitializer DefaultInitializer { get; set; }
        public DebugInfoRef TypeDebugInfoRef { get; set; }

        #region IType

        IInitializer IType.DefaultInitializer => DefaultInitializer;

        #endregion
    }
}
