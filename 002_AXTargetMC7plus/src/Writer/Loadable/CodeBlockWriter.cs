using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using AX.Simatic.Loadable.Format;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer;
using BlockType = AX.Simatic.Loadable.Format.BlockType;
using Function = AX.Simatic.Loadable.Format.Function;

namespace AX.Target.MC7plus.Writer.Loadable
{
  /// <summary>
  /// A <see cref="CodeBlockWriter"/> writes the MC7Plus code for a certain function as they are represented
  /// in the internal data model of the builder library.
  /// </summary>
  internal class CodeBlockWriter : ICodeBlockWriter
  {
    /// <summary>
    /// Creates a new instance of the <see cref="CodeBlockWriter"/> class.
    /// </summary>
    /// <param name="blockNumberProvider">
    /// Provides the block number for a block which is called from the function written by this object.
    /// </param>
    /// <param name="streamFactory">
    /// Connects to the real stream implementation.
    /// </param>
    /// <param name="mc7PlusFactory">
    /// Connects to the real MC7 Plus implementation.
    /// </param>
    /// <param name="optimizerFactory">Provides the optimizer for the MC7 Plus code.</param>
    /// <param name="csiFactory">Provides the CSI streams and MACs.</param>
    /// <param name="builderParams">The parameters for the builder.</param>
    public CodeBlockWriter(
        [NotNull] IBlockNumberProvider blockNumberProvider,
        [NotNull] IStreamFactory streamFactory,
        [NotNull] IFactory mc7PlusFactory,
        [NotNull] IMC7PlusOptimizerFactory optimizerFactory,
        [CanBeNull] ICsiFactory csiFactory, [NotNull] BuilderParams builderParams)
    {
      BlockNumberProvider = blockNumberProvider;
      Mc7PlusFactory = mc7PlusFactory;
      OptimizerFactory = optimizerFactory;
      StreamFactory = streamFactory;
      CsiFactory = csiFactory;
      BuilderParams = builderParams;
    }

    /// <summary>
    /// Generates the MC7Plus opcodes for the given <see cref="IMC7plusFunction" /> and puts them into an <see cref="CodeBlock" />.
    /// Additionally some meta information, like for example information about called functions for a function, are added
    /// to the resulting <see cref="CodeBlock" /> too.
    /// </summary>
    /// <param name="function">
    /// The function to convert into an <see cref="CodeBlock" />.
    /// </param>
    /// <param name="number">The number of the function to convert.</param>
    /// <param name="outputName">The name of the output.</param>
    /// <returns>
    /// An <see cref="CodeBlock" /> with MC7Plus opcodes for the given function and additional meta information.
    /// </returns>
    public (CodeBlock CodeBlock, int UsedLanguageLevel) Write(IMC7plusFunction function, uint number, string outputName)
    {
      return WriteFunction(function, number, outputName);
    }

    private (CodeBlock CodeBlock, int UsedLanguageLevel) WriteFunction([NotNull] IMC7plusFunction function,
      uint number, [NotNull] string outputName)
    {
      var fileName = string.Empty;
      IMC7plusExchange2 exchange = null;
      Stream binaryStream = null;
      IMC7plusBinaryWriter binaryWriter = null;
      Stream textStream = null;
      StreamWriter streamWriter = null;
      byte[] signature, baseAddendum;
      byte[] immediateLongTableValues = null;

      var languageLevelDetector = Mc7PlusFactory.CreateMc7PlusUsedLanguageLevelDetector();
      // The hash runs over the bytes passed to the CSI stream, or to the file when there is no CSI
      // factory, and becomes the code signature below.
      var sha256 = SHA256.Create();
      try
      {
        CryptoStream cs = null;
        try
        {
          var outputFormat = BuilderParams.OutputFormat;
          if (outputFormat.HasFlag(OutputFormat.Binary))
          {
            fileName = outputName + ".bin";
            binaryStream = StreamFactory.Create(fileName);
            // The CryptoStream must be disposed before reading sha256.Hash; the finally block
            // below disposes it first.
            cs = new CryptoStream(CsiFactory?.CreateCsiStream(binaryStream) ?? binaryStream, sha256, CryptoStreamMode.Write);

            var immediateLongTable = Mc7PlusFactory.CreateImmediateLongTable();
            // The table is filled before the binary writer is created, because the writer receives
            // it.
            immediateLongTableValues = FillImmediateLongTable(function, immediateLongTable);

            var writer = Mc7PlusFactory.CreateMC7plusBinaryWriter(cs, immediateLongTable);
            exchange = new Multiplexer(languageLevelDetector, writer);
            binaryWriter = writer;

            // The Binary Writer does not handle NonCodables.
            exchange = new NonCodableFilter(exchange);
          }

          if (outputFormat.HasFlag(OutputFormat.Text))
          {
            textStream = StreamFactory.Create(outputName + ".txt");
            streamWriter = new StreamWriter(textStream);

            var textWriter = MC7TextWriter.Create(streamWriter);

            // Add the ASCII SAC writer if the binary writer is available and it is wanted by parameter.
            if (binaryWriter != null && outputFormat.HasFlag(OutputFormat.TextWithSac))
            {
              textWriter = new SacASCIIWriter(streamWriter, binaryWriter, textWriter);
            }

            exchange = exchange == null
              ? textWriter
              : new Multiplexer(exchange, textWriter);
          }

          // Create the stuff.
          BodyWriter bodyWriter = new BodyWriter(Mc7PlusFactory, OptimizerFactory, BuilderParams, binaryWriter);
          (signature, baseAddendum) = bodyWriter.Write(function, exchange);
        }
        finally
        {
          (exchange as IDisposable)?.Dispose();
          // The exchange is disposed first, then the CryptoStream, which finishes the hash and
          // flushes into the inner stream, and only after that the stream itself.
          cs?.Dispose();
          binaryStream?.Dispose();
          streamWriter?.Dispose();
          textStream?.Dispose();
        }

        // Set the signature in the debug info.
        byte[] currentCodeBlockSignature = MC7plusSignature.FromByteArray(sha256.Hash ?? Array.Empty<byte>()).SignatureBytes;
        function.CodeBodyDIBuilder?.SetCodeSignature(currentCodeBlockSignature);

        var calleeList = CreateCalleeListMeta(function);

        // An empty base addendum is passed on unchanged without a CSI chunk.
        if (baseAddendum.Length > 0)
        {
          // The base addendum goes into a CSI chunk as the MAC must not be protected with it.
          using var memoryStream = new MemoryStream();
          // The CSI stream must be disposed before ToArray so its data is flushed into the memory
          // stream.
          using (var csiStream = CsiFactory?.CreateCsiStream(memoryStream) ?? memoryStream)
          {
            csiStream.Write(baseAddendum, 0, baseAddendum.Length);
          }

          baseAddendum = memoryStream.ToArray();
        }

        // The MAC is taken after all CSI streams are written, so it covers them; without a CSI
        // factory both MACs are empty.
        var mac = CsiFactory?.GetMac() ?? Array.Empty<byte>();
        var additionalMac = CsiFactory?.GetAdditionalMac(mac) ?? Array.Empty<byte>();

        // Return the instance of the created MC7+ function execution block.
        var loadableCodeBlock = new Function(function.Name.ToString(), number, fileName, (uint) (binaryWriter?.GetCurrentSAC() ?? 0),
          BitConverter.ToInt64(function.Signature, 0), calleeList, mac, additionalMac, signature, baseAddendum, immediateLongTableValues,
          BitConverter.ToInt64(currentCodeBlockSignature, 0));
        return (loadableCodeBlock, languageLevelDetector.HighestLanguageLevel);
      }
      finally
      {
        sha256?.Dispose();
      }
    }

    [NotNull, ItemNotNull]
    private IList<Callee> CreateCalleeListMeta([NotNull] IMC7plusFunction function)
    {
      BlockType ToLoadableBlockType(Builder.BlockType blockType)
      {
        switch (blockType)
        {
          case Builder.BlockType.OB:
            return BlockType.Ob;
          case Builder.BlockType.DB:
            return BlockType.Db;
          case Builder.BlockType.FC:
            return BlockType.Fc;
          case Builder.BlockType.SFC:
          case Builder.BlockType.SFB:
            // SFC and SFB callees both become Sfb in the loadable format.
            return BlockType.Sfb;
          default:
            throw new BuilderException($"Unknown block type {blockType} in callee list entry.");
        }
      }

      var list = new List<Callee>();

      foreach (var item in function.CalleeList)
      {
        // A number already allocated on the callee is used before asking the provider, which
        // throws for unknown symbols.
        var blockNo = item.AllocatedNumber ?? BlockNumberProvider.GetBlockNumber(item.BlockType, item.LinkerSymbol);

        list.Add(new Callee(ToLoadableBlockType(item.BlockType), blockNo, item.Signature));
      }

      return list;
    }

    private static byte[] FillImmediateLongTable([NotNull] IMC7plusFunction function, [NotNull] IImmediateLongTable immediateLongTable)
    {
      var immediateLongTableValues = function.ImmediateMemory.GetBytes();

      // An empty immediate memory writes no table and returns the empty array.
      if (immediateLongTableValues.Length == 0)
      {
        return immediateLongTableValues;
      }

      // Add the long table.
      // 8 is defined as block size for Immediate Long Table.
      immediateLongTable.Add(immediateLongTableValues, 8);

      using var memoryStream = new MemoryStream();
      // Write the table to get content.
      immediateLongTable.Write(memoryStream);
      // The returned bytes are the serialized table, not the raw immediate memory.
      return memoryStream.ToArray();
    }

    [NotNull]
    private IBlockNumberProvider BlockNumberProvider { get; }

    [NotNull]
    private IStreamFactory StreamFactory { get; }

    [CanBeNull]
    private ICsiFactory CsiFactory { get; }

    [NotNull]
    private BuilderParams BuilderParams { get; }

    [NotNull]
    private IFactory Mc7PlusFactory { get; }

    [NotNull]
    private IMC7PlusOptimizerFactory OptimizerFactory { get; }
  }
}
