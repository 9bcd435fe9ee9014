/*
 * Writes a text dump of one data block to "<name>_dump.txt": a header line with the given block
 * number and the block name, then the volatile and retain memory sections.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using AX.Target.MC7plus.Writer.Loadable;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer
{
  [ExcludeFromCodeCoverage]
  internal static class DumpDataBlockWriter
  {
    public static void Write([NotNull] IStreamFactory streamFactory, [NotNull] DataBlock dataBlock, UInt32 number)
    {
      using (var stream = streamFactory.Create(String.Format("{0}_dump.txt", dataBlock.Name)))
      using (var streamWriter = new StreamWriter(stream))
      {
        streamWriter.WriteLine("DB {0} - {1}", number, dataBlock.Name);
        // A section with zero bits is not dumped at all, so the file may hold only the header
        // line.
        if (dataBlock.VolatileMemory.BitSize > 0)
        {
          dataBlock.VolatileMemory.Dump(streamWriter);
        }
        if (dataBlock.RetainMemory.BitSize > 0)
        {
          dataBlock.RetainMemory.Dump(streamWriter);
        }
      }
    }
  }
}
