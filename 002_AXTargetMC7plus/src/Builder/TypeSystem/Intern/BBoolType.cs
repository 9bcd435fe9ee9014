using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    // represents a bit in an eight times padded byte
    internal class BBoolType : MC7plusType
    {
        [NotNull]
        public static BBoolType Instance { get; } = new BBoolType();

        /// <summary>
        /// Eight bits of storage carry a single boolean, so the type is stored as a whole byte.
        /// </summary>
        private BBoolType() :
            base(DOL.PlusType._B8, 8)
        {
        }
    }
}
