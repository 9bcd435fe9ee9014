// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AX.Target.Builder.Itf
{
    /// <summary>A failure reported by a target to the host.</summary>
    public class BuilderException : Exception
    {
        public BuilderException(string message) : base(message)
        {
        }

        public BuilderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public enum GlobalMemoryArea
    {
        Input,
        Output,
        Classic
    }

    /// <summary>A library of compiled functions, read by name.</summary>
    public interface ILibrary
    {
        string Name { get; }

        /// <summary>Opens the named resource, or returns null when the library has none of that name.</summary>
        Stream OpenResource(string name);
    }

    public static class Mangling
    {
        /// <summary>
        /// The linker symbol of a function: <c>name$</c>, then per parameter
        /// <c>direction@passing@type@name</c>, joined with '?'.
        /// Direction is I (In), O (Out) or R (Return); passing is V (by value) or R (by reference).
        /// </summary>
        public static string MangleFunction(ref FullyQualifiedName name, IReadOnlyCollection<Parameter> parameters)
        {
            var mangledParameters = (parameters ?? Array.Empty<Parameter>()).Select(p =>
                $"{(p.Direction == ParameterDirection.In ? "I" : p.Direction == ParameterDirection.Out ? "O" : "R")}" +
                $"@{(p.Passing == ParameterPassing.ByReference ? "R" : "V")}@{p.Type.Name}@{p.Name}");
            return $"{name}$" + string.Join("?", mangledParameters);
        }
    }
}
