using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Loadable
{
  /// <summary>
  /// The class <see cref="BlockNumberProvider" /> distributes unique numbers per block type to functions and
  /// can be asked the afterwards for the allocated number of a specific function.
  /// </summary>
  internal class BlockNumberProvider : IBlockNumberProvider
  {
    /// <summary>
    /// Each block type has its own numbering range; an unlisted type such as SFB throws
    /// KeyNotFoundException on any call.
    /// </summary>
    private IDictionary<BlockType, NumberStorage> BlockNumberStores { get; } =
      new Dictionary<BlockType, NumberStorage>
      {
        [BlockType.OB]   = new NumberStorage(123, 32767),
        [BlockType.FC]   = new NumberStorage(1, 65535),
        [BlockType.DB]   = new NumberStorage(1, 59999),
        [BlockType.SFC] = new NumberStorage(0, 65535)
      };

    /// <summary>
    /// Returns a unique number for the linker symbol with the given type.
    /// </summary>
    public uint AllocateNextBlockNumber(BlockType blockType, in LinkerSymbol linkerSymbol) => BlockNumberStores[blockType].AllocateNumber(linkerSymbol);

    /// <summary>
    /// Gets the number for the linker symbol with the given type.
    /// </summary>
    public uint GetBlockNumber(BlockType blockType, in LinkerSymbol linkerSymbol) => BlockNumberStores[blockType].GetNumber(linkerSymbol);

    /// <summary>
    /// Adds a linker symbol to number relation to the storage. Adding a combination which is already known (per type) makes
    /// the writer fail with an exception.
    /// </summary>
    public void Reserve(BlockType blockType, in LinkerSymbol linkerSymbol, uint number) => BlockNumberStores[blockType].Reserve(linkerSymbol, number);

    private class NumberStorage
    {
      private uint Min { get; }
      private uint Max { get; }

      private IDictionary<LinkerSymbol, uint> AllocatedNumbers { get; } =
        new Dictionary<LinkerSymbol, uint>();

      public NumberStorage(uint min, uint max)
      {
        Min = min;
        Max = max;
        Current = min;
      }

      public uint AllocateNumber(in LinkerSymbol linkerSymbol)
      {
        // The counter advances even when Reserve throws; numbers taken earlier through Reserve
        // are skipped.
        while (AllocatedNumbers.Values.Contains(Current))
        {
          Current++;
        }

        var number = Current++;
        Reserve(linkerSymbol, number);
        return number;
      }

      public uint GetNumber(in LinkerSymbol linkerSymbol)
      {
        if (!AllocatedNumbers.TryGetValue(linkerSymbol, out var number))
        {
          throw new BuilderException($"Unknown block number for linker symbol '{linkerSymbol}'.");
        }
        return number;
      }

      public void Reserve(in LinkerSymbol linkerSymbol, uint number)
      {
        // A symbol can hold only one number per block type; a second reservation or allocation
        // throws.
        if (AllocatedNumbers.ContainsKey(linkerSymbol))
        {
          throw new BuilderException($"The block number for linker symbol '{linkerSymbol}' is already reserved.");
        }

        // Inclusive range, e.g. DB accepts 1 through 59999, so the 60000th allocated DB throws.
        if (number < Min || number > Max)
        {
          throw new BuilderException($"The block number {number} exceeds the range of [{Min}, {Max}]");
        }

        AllocatedNumbers[linkerSymbol] = number;
      }

      private uint Current { get; set; }
    }
  }
}
