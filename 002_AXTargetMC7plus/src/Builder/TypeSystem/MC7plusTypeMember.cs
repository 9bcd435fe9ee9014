/*
 * Holds one named member: its IMC7plusType, an optional relative bit offset, its own bit size and
 * a default initializer. Name is the local part of the fully qualified name. The offset and the
 * initializer can be changed after construction.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    class MC7plusTypeMember : IMC7plusTypeMember
    {
        public MC7plusTypeMember( in FullyQualifiedName name, IMC7plusType type, uint? relativeBitOffset,
                                  uint bitSize, IMemoryInitializer initializer )
        {
            Name                = name.LocalName;
            FullyQualifiedName  = name;
            Type                = type;
            RelativeBitOffset   = relativeBitOffset;
            BitSize             = bitSize;
            DefaultInitializer  = initializer;
        }

        public string Name                      { get; }
        public FullyQualifiedName FullyQualifiedName { get; }

        public IMC7plusType Type                { get; }

        public IMemoryInitializer DefaultInitializer
        {
            get;
            set;
        }

        public uint? RelativeBitOffset
        {
            get;
            set;
        }
        /// <summary>
        /// This size is stored separately from Type.BitSize and is never compared with it.
        /// </summary>
        public uint BitSize { get; }
    }
}
