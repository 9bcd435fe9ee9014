/*
 * Collects definitions keyed by their linker symbol, so each symbol has at most one definition,
 * and answers lookups by symbol or by definition type.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
  internal class DefinitionsTable : IDefinitionsTable
  {
    [NotNull]
    private IDictionary<LinkerSymbol, IDefinition> Definitions { get; } = new Dictionary<LinkerSymbol, IDefinition>();

    public void AddDefinitions(IEnumerable<IDefinition> definitions)
    {
      foreach (IDefinition definition in definitions)
      {
        AddDefinition(definition);
      }
    }

    public void AddDefinition(IDefinition definition)
    {
      // A duplicate symbol throws; when called from AddDefinitions, the definitions added before
      // it stay in the table.
      if (Definitions.ContainsKey(definition.Symbol))
      {
        throw new BuilderException($"Multiple definitions for symbol '{definition.Symbol}'.");
      }

      Definitions.Add(definition.Symbol, definition);
    }

    public IDefinition GetDefinition(in LinkerSymbol linkerSymbol)
    {
      // A missing symbol yields the default, null, rather than an exception.
      Definitions.TryGetValue(linkerSymbol, out IDefinition result);
      return result;
    }

    public IEnumerable<T> GetDefinitionsOfType<T>() where T : IDefinition
    {
      return Definitions.Values.OfType<T>();
    }
  }
}
