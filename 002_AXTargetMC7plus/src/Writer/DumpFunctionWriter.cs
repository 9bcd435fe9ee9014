/*
 * Writes a text dump of a function to "<outputName>_dump.txt": a header with block type, the given
 * number, name, linker symbol text and a CRC of the function signature, followed by its extern,
 * local and immediate memory sections.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer
{
  [ExcludeFromCodeCoverage]
  internal static class DumpFunctionWriter
  {
    public static void Write([NotNull] IStreamFactory streamFactory, [NotNull] IMC7plusFunction function, 
      uint number, [NotNull] string outputName)
    {
      if (function is ExternFunction)
      {
        // Extern functions are for linker only and don't have a full definition.
        return;
      }

      using (var fileStream = streamFactory.Create(outputName + "_dump.txt"))
      using (var streamWriter = new StreamWriter(fileStream))
      {
        // The CRC is computed from the signature bytes and printed as uppercase hex; for example,
        // a CRC of 255 appears as 0xFF.
        var crc = CRCProvider.GetCRC(function.Signature);
        streamWriter.WriteLine("{0} {1} - {2}, Symbol: {3}, CRC: 0x{4:X}",
          function.BlockType, number, function.Name, function.Symbol.Text, crc);
        function.ExternMemory.Dump(streamWriter);
        function.LocalMemory.Dump(streamWriter);
        function.ImmediateMemory.Dump(streamWriter);
      }
    }
  }
}
