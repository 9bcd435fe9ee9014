/*
 * Defines a pair of DINT bounds, Lower at bit 0 and Upper at bit 32, 64 bits in all. The two
 * member objects are static and created once. New builds a fresh struct around those same two
 * members on every call, once for each dimension of the array bounds record.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using System.Diagnostics;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    [DebuggerDisplay("{Name}")]
    internal partial class MC7plusOneDimBounds : PredeclaredStruct
    {
        private MC7plusOneDimBounds() : base("$OneDimBounds") { }

        [NotNull]
        public static MC7plusOneDimBounds New()
        {
            MC7plusOneDimBounds instance = new MC7plusOneDimBounds();
            instance.SetBody(new[]
            {
                Lower, Upper
            }, 2 * 32U);
            instance.DefaultInitializer = NullInitializer.Instance;
            return instance;
        }

        public override DOL.PlusType PlusType => DOL.PlusType.None;

        [NotNull]
        public static IMC7plusTypeMember Lower { get; }

        [NotNull]
        public static IMC7plusTypeMember Upper { get; }

        /// <summary>
        /// Hides the inherited BitSize with a static value of 64 bits, so the size can be read
        /// without an instance.
        /// </summary>
        public new static uint BitSize => 2 * 32U;

        static MC7plusOneDimBounds()
        {
            Lower = new MC7plusTypeMember("Lower", 
                new MC7plusType(DOL.PlusType.DInt, 32U), 
                0, 32, NullInitializer.Instance);
            Upper = new MC7plusTypeMember("Upper", 
                new MC7plusType(DOL.PlusType.DInt, 32U), 
                32, 32, NullInitializer.Instance);
        }
    }
}
