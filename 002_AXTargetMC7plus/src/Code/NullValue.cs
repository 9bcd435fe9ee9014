/*
 * Stands for the absence of a value as one shared instance with Void type and zero width, which
 * equals only itself.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    class NullValue : IMC7PlusValue
    {
        /// <summary>
        /// Private, so Instance is the only object of this class.
        /// </summary>
        NullValue()
        {
        }

        public IMC7plusType Type { get; } = new MC7plusType(PlusType.Void, 0);
        public uint BitSize => 0;

        protected bool Equals(NullValue other)
        {
            return Type.Equals(other.Type);
        }

        public bool Equals(IMC7PlusValue? other)
        {
            return ReferenceEquals(other, Instance);
        }

        /// <summary>
        /// Equality is by reference to Instance, which matches the reference-based hash inherited
        /// from object.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return ReferenceEquals(obj, Instance);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static NullValue Instance { get; } = new NullValue();
    }
}
