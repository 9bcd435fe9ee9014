/*
 * Collects the set of linker symbols a module needs by walking call graphs. The walk starts from
 * the virtual functions of every vtable, then from the module's functions, or from every
 * non-intrinsic defined function when unused functions are to be generated. Each root's own symbol
 * and, transitively, its callees' symbols go into one shared set, which also prevents repeated
 * visits. Extern-memory, SFC and SFB callees are left out, and a callee symbol with no definition
 * throws unless compiling to a library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer
{
  internal static class LinkerSymbolCollector
  {
    [NotNull]
    public static IReadOnlyCollection<LinkerSymbol> CollectLinkerSymbols([NotNull] IMC7plusModule module, [NotNull] BuilderParams builderParams)
    {
      var definitionsTable = module.DefinitionsTable;
      var linkerSymbols = new HashSet<LinkerSymbol>();

      ProcessVTables();

      var functionsToProcess = builderParams.GenerateUnusedFunctions
        ? definitionsTable.GetDefinitionsOfType<IMC7plusFunction>().Where(d => !d.IsIntrinsic)
        : module.Functions;

      foreach (var function in functionsToProcess)
      {
        ProcessFunction(function);
      }

      return linkerSymbols;

      void ProcessVTables()
      {
        foreach (VTableType vTable in module.DescriptorMemory.GetVTables())
        {
          foreach (var function in vTable.VirtualFunctions)
          {
            ProcessFunction(function);
          }
        }
      }

      void ProcessFunction(IMC7plusFunction function)
      {
        ProcessFunctionRecursive(function, definitionsTable, linkerSymbols, builderParams.CompileToLib);
      }

      void ProcessFunctionRecursive(IMC7plusFunction function, IDefinitionsTable definitionsTable, 
        ISet<LinkerSymbol> localLinkerSymbols, bool isCompileToLib)
      {
        void CollectLinkerSymbols(IMC7plusFunction f)
        {
          foreach (var callee in f.CalleeList)
          {
            if (callee.IsExternMemory)
            {
              continue;
            }

            var symbol = callee.LinkerSymbol;
            // The set is shared by all walks, so a symbol already seen, from any root or earlier
            // in this walk, is not walked again; this also ends recursion on call cycles.
            if (linkerSymbols.Contains(symbol))
            {
              continue;
            }

            if (callee.BlockType == BlockType.SFC)
            {
              // SFCs come from the firmware.
              continue;
            }

            if (callee.BlockType == BlockType.SFB)
            {
              // SFBs come from the firmware.
              continue;
            }

            linkerSymbols.Add(symbol);
            var definition = definitionsTable.GetDefinition(symbol);
            if (definition is IMC7plusFunction calleeFunction)
            {
              CollectLinkerSymbols(calleeFunction);
            }
            else if (definition == null && !isCompileToLib)
            {
              throw new BuilderException($"Unresolved extern symbol '{symbol}'.");
            }
          }
        }

        if (localLinkerSymbols.Contains(function.Symbol))
        {
          return;
        }

        localLinkerSymbols.Add(function.Symbol);
        CollectLinkerSymbols(function);
      }
    }
  }
}
