// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
namespace AX.Target.Builder.Itf
{
    public enum ParameterDirection
    {
        In,
        Out,
        Return
    }

    public enum ParameterPassing
    {
        ByValue,
        ByReference,
        ByRef = ByReference
    }

    /// <summary>A formal parameter (or, with <see cref="ParameterDirection.Return"/>, the return value) of a function.</summary>
    public class Parameter
    {
        private AttributeContainer attributes;

        public Parameter(IType type, string name, ParameterDirection direction, ParameterPassing passing)
        {
            Type = type;
            Name = name;
            Direction = direction;
            Passing = passing;
        }

        public IType Type { get; }

        public string Name { get; }

        public ParameterDirection Direction { get; }

        public ParameterPassing Passing { get; }

        /// <summary>Whether this parameter carries the instance of a method call.</summary>
        public bool IsInstance { get; init; }

        /// <exception cref="BuilderException">An attribute of the same name is already attached.</exception>
        public void AddAttribute(in Attribute attribute) => attributes.Add(attribute);

        public bool TryGetAttribute(string key, out Attribute attribute) => attributes.TryGet(key, out attribute);
    }

    /// <summary>An actual argument of a call, bound to a parameter by name.</summary>
    public readonly struct Argument
    {
        public Argument(string parameterName, IValue value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }

        public IValue Value { get; }
    }
}
