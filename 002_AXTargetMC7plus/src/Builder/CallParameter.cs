using System.Diagnostics.CodeAnalysis;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
    /// <summary>Knows the where is what in the block call. (same as in the caller)</summary>
    internal class CallParameter
    {
        public CallParameter([NotNull] Parameter parameter, [NotNull] NativeSlot callSlot,
            [NotNull] NativeSlot blockSlot, [NotNull] IMC7plusType type)
        {
            Parameter = parameter;
            CallSlot = callSlot;
            BlockSlot = blockSlot;
            Type = type;
        }

        /// <summary>
        /// Name, direction and passing all come from the wrapped parameter.
        /// </summary>
        [NotNull]
        public string Name => Parameter.Name;

        /// <summary>Location of the call slot - panther side (caller's address)</summary>
        [NotNull]
        public NativeSlot CallSlot { get; }

        /// <summary>Location of the block slot - at the block's side local address)</summary>
        [NotNull]
        public NativeSlot BlockSlot { get; }

        public ParameterDirection Direction => Parameter.Direction;
        public ParameterPassing Passing => Parameter.Passing;

        /// <summary>The parameter, when the call slot referenced an ix slot of an instance.</summary>
        [NotNull]
        public Parameter Parameter { get; }

        [NotNull]
        public IMC7plusType Type { get; }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"{Name} : {Type} {CallSlot}";
    }
}
