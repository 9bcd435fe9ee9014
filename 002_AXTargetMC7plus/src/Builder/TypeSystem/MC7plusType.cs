/*
 * Describes a type by wrapping a PlusType and a bit size, and works out every classification with
 * a switch on that PlusType: whether it is a bit, integer, real or character type, whether it can
 * be coded as an immediate, whether it is complex, its Location, and its unordered and ordered
 * types. The bit size is stored as given and is never checked against the PlusType. Names come
 * from a static table built once from all PlusType enum values. Every instance shares that table,
 * and both Name and ToString read it. The default initializer and the debug info reference can be
 * replaced after construction.
 */
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    internal class MC7plusType : IMC7plusType
    {
        #region Ctors

        /// <summary>
        ///     Initializes a new instance of the <see cref="MC7plusType"/> class.
        /// </summary>
        public MC7plusType( PlusType plusType, UInt32 bitSize )
            : this( plusType, bitSize, NullInitializer.Instance )
        {
            PlusType = plusType;
            BitSize = bitSize;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="MC7plusType"/> class.
        /// </summary>
        public MC7plusType( PlusType plusType, UInt32 bitSize, [NotNull] IMemoryInitializer initializer )
        {
            PlusType = plusType;
            BitSize = bitSize;
            // The two-argument constructor chains here with NullInitializer.Instance, so instances
            // made through it start with a non-null initializer.
            DefaultInitializer = initializer;
        }

        #endregion Ctors

        /// <summary>
        /// Looks up the same name table as ToString. A PlusType value that is not a declared enum
        /// member has no entry, and the dictionary indexer throws KeyNotFoundException for it.
        /// </summary>
        public FullyQualifiedName Name => s_PlusTypesByName[PlusType];
        public IMemoryInitializer DefaultInitializer { get; set; }
        /// <summary>
        /// Neither constructor sets this, so it keeps its default value until a caller assigns it.
        /// </summary>
        public DebugInfoRef TypeDebugInfoRef { get; set; }

        /// <summary>
        ///     Gets the additive <see cref="PlusType"/> that corresponds to this one
        /// </summary>
        /// <remarks>
        ///     Character types map to the unsigned integer type of the same size; all other types map to themselves.
        /// </remarks>
        public PlusType AdditivePlusType
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Char:
                        return PlusType.USInt;
                    case PlusType.WChar:
                        return PlusType.UInt;
                    default:
                        return PlusType;
                }
            }
        }

        /// <summary>
        /// Explicit IType implementation that returns the same object as the public
        /// DefaultInitializer, so assigning that property also changes what IType callers see.
        /// </summary>
        IInitializer IType.DefaultInitializer => DefaultInitializer;

        /// <summary>
        /// True for exactly the IsAnyBit, IsAnyInt, IsAnyReal and IsAnyChar types plus Bcd, 18
        /// types in all. Date and time types, and every type not listed, return false.
        /// </summary>
        public Boolean IsImmediateCodable
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Byte:
                    case PlusType.Word:
                    case PlusType.Dword:
                    case PlusType.Lword:
                    case PlusType.USInt:
                    case PlusType.UInt:
                    case PlusType.UDint:
                    case PlusType.ULint:
                    case PlusType.SInt:
                    case PlusType.Int:
                    case PlusType.DInt:
                    case PlusType.LInt:
                    case PlusType.Bool:
                    case PlusType.Bcd:
                    case PlusType.Real:
                    case PlusType.LReal:
                    case PlusType.Char:
                    case PlusType.WChar:
                        return true;

                    default:
                        return false;
                }
            }
        }

        public PlusType PlusType { get; }

        /// <summary>
        /// Bool counts as a bit type here, alongside Byte, Word, Dword and Lword.
        /// </summary>
        public Boolean IsAnyBit
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Byte:
                    case PlusType.Word:
                    case PlusType.Dword:
                    case PlusType.Lword:
                    case PlusType.Bool:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public Boolean IsAnyReal
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Real:
                    case PlusType.LReal:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public Boolean IsAnyInt
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.USInt:
                    case PlusType.UInt:
                    case PlusType.UDint:
                    case PlusType.ULint:
                    case PlusType.SInt:
                    case PlusType.Int:
                    case PlusType.DInt:
                    case PlusType.LInt:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public Boolean IsAnyChar
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Char:
                    case PlusType.WChar:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Returns false for the 18 immediate-codable types and the seven date and time types.
        /// Every other PlusType, NA included, counts as complex.
        /// </summary>
        public Boolean IsComplex
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Byte:
                    case PlusType.Word:
                    case PlusType.Dword:
                    case PlusType.Lword:
                    case PlusType.USInt:
                    case PlusType.UInt:
                    case PlusType.UDint:
                    case PlusType.ULint:
                    case PlusType.SInt:
                    case PlusType.Int:
                    case PlusType.DInt:
                    case PlusType.LInt:
                    case PlusType.Bool:
                    case PlusType.Bcd:
                    case PlusType.Real:
                    case PlusType.LReal:
                    case PlusType.Char:
                    case PlusType.WChar:
                    case PlusType.Date:
                    case PlusType.Time:
                    case PlusType.Tod:
                    case PlusType.Dt:
                    case PlusType.Tm:
                    case PlusType.Vtstamp:
                    case PlusType.Otstamp:
                        return false;
                    default:
                        return true;
                }
            }
        }

        public UInt32 BitSize { get; }

        /// <summary>
        /// Types that UnorderedPlusType maps to Bool, Byte, Word, Dword or Lword get EX, EB, EW, ED
        /// or ML respectively, except that Real and LReal both give MD. Bcd gives EB even though
        /// its unordered type is NA. All remaining types give NA.
        /// </summary>
        public Location Location
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Bool:
                        return Location.EX;
                    case PlusType.Byte:
                    case PlusType.USInt:
                    case PlusType.SInt:
                    case PlusType.Bcd:
                    case PlusType.Char:
                        return Location.EB;
                    case PlusType.Word:
                    case PlusType.UInt:
                    case PlusType.Int:
                    case PlusType.WChar:
                        return Location.EW;
                    case PlusType.Dword:
                    case PlusType.UDint:
                    case PlusType.DInt:
                        return Location.ED;
                    case PlusType.Lword:
                    case PlusType.ULint:
                    case PlusType.LInt:
                        return Location.ML;
                    case PlusType.Real:
                    case PlusType.LReal:
                        return Location.MD;
                    default:
                        return Location.NA;
                }
            }
        }

        /// <summary>
        /// Maps each type to the bit type of the same size group. For example, Int and WChar both
        /// give Word, Real gives Dword and LReal gives Lword. Bcd, the date and time types and
        /// complex types give NA.
        /// </summary>
        public PlusType UnorderedPlusType
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Bool:
                        return PlusType.Bool;
                    case PlusType.Byte:
                    case PlusType.USInt:
                    case PlusType.SInt:
                    case PlusType.Char:
                        return PlusType.Byte;
                    case PlusType.Word:
                    case PlusType.UInt:
                    case PlusType.Int:
                    case PlusType.WChar:
                        return PlusType.Word;
                    case PlusType.Dword:
                    case PlusType.UDint:
                    case PlusType.DInt:
                    case PlusType.Real:
                        return PlusType.Dword;
                    case PlusType.Lword:
                    case PlusType.ULint:
                    case PlusType.LInt:
                    case PlusType.LReal:
                        return PlusType.Lword;
                    default:
                        return PlusType.NA;
                }
            }
        }

        /// <summary>
        /// Bit types and characters map to the unsigned integer type of matching width; for
        /// example, Word and WChar both give UInt. Integer and real types return themselves. Bool
        /// stays Bool, and Bcd and all remaining types give NA.
        /// </summary>
        public PlusType OrderedPlusType
        {
            get
            {
                switch( PlusType )
                {
                    case PlusType.Bool:
                        return PlusType.Bool;
                    case PlusType.Byte:
                    case PlusType.Char:
                        return PlusType.USInt;
                    case PlusType.Word:
                    case PlusType.WChar:
                        return PlusType.UInt;
                    case PlusType.Dword:
                        return PlusType.UDint;
                    case PlusType.Lword:
                        return PlusType.ULint;
                    case PlusType.USInt:
                    case PlusType.UInt:
                    case PlusType.UDint:
                    case PlusType.ULint:
                    case PlusType.SInt:
                    case PlusType.Int:
                    case PlusType.DInt:
                    case PlusType.LInt:
                    case PlusType.Real:
                    case PlusType.LReal:
                        return PlusType;
                    default:
                        return PlusType.NA;
                }
            }
        }

        /// <summary>
        ///     Returns a human readable representation of this type.
        /// </summary>
        public override String ToString()
        {
            // Reads the same table entry as Name. For a declared enum member, this is the text
            // Enum.ToString gives for it.
            return s_PlusTypesByName[PlusType];
        }

        /// <summary>
        ///     Creates the <see cref="Dictionary{TKey,TValue}"/> that maps <see cref="PlusType"/>s to their human readable names.
        /// </summary>
        private static Dictionary<PlusType, String> CreatePlusTypesByNameDictionary()
        {
            // Every enum value gets an entry, so lookups by any PlusType, including NA, find a
            // name; a duplicate numeric value (an alias) keeps the name met first.
            PlusType[] allPlusTypes = (PlusType[]) Enum.GetValues( typeof(PlusType) );

            // The capacity is preset to the number of enum values, so the table never has to
            // resize while it is filled.
            var result = new Dictionary<PlusType, String>( allPlusTypes.Length );
            foreach( PlusType plusType in allPlusTypes )
            {
                result.TryAdd( plusType, plusType.ToString() );
            }

            return result;
        }

        /// <summary>
        ///     Maps <see cref="PlusType"/>s to their human readable name.
        ///     Use this to pretty print <see cref="PlusType"/>s.
        /// </summary>
        private static readonly Dictionary<PlusType, String> s_PlusTypesByName = CreatePlusTypesByNameDictionary();
    }
}
