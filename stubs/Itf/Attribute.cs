// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.Builder.Itf
{
    /// <summary>A named attribute with an optional text value.</summary>
    public readonly struct Attribute
    {
        public Attribute(string name, string value = null)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        /// <summary>The value text, or null.</summary>
        public string Value { get; }

        public void Deconstruct(out string name, out string value)
        {
            name = Name;
            value = Value;
        }
    }

    /// <summary>
    /// Attributes by name (ordinal). A <c>default</c> container is empty and allocates its list on the first Add.
    /// </summary>
    public struct AttributeContainer : IEnumerable<Attribute>
    {
        private List<Attribute> attributes;

        /// <exception cref="BuilderException">An attribute of the same name is already held.</exception>
        public void Add(in Attribute attribute)
        {
            if (TryGet(attribute.Name, out _))
            {
                throw new BuilderException($"Attribute '{attribute.Name}' has already been added.");
            }

            (attributes ??= new List<Attribute>()).Add(attribute);
        }

        public bool TryGet(string key, out Attribute attribute)
        {
            foreach (var candidate in GetAll())
            {
                if (candidate.Name == key)
                {
                    attribute = candidate;
                    return true;
                }
            }

            attribute = default;
            return false;
        }

        public IEnumerable<Attribute> GetAll() => attributes?.AsReadOnly() ?? Enumerable.Empty<Attribute>();

        public IEnumerator<Attribute> GetEnumerator() => GetAll().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
