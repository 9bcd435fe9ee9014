using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AX.Simatic.DebugInfo;
using AX.Simatic.DebugInfo.Format;
using AX.Simatic.Loadable.Format;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Writer.Loadable;
using Google.Protobuf;
using JetBrains.Annotations;
using BlockType = AX.Target.MC7plus.Builder.BlockType;
using DataBlock = AX.Target.MC7plus.Writer.Loadable.DataBlock;

namespace AX.Target.MC7plus.Writer
{
  /// <summary>
  /// Writes all debug infos (line infos of function DIs) into the debug info container.
  /// </summary>
  internal class DebugInfoWriter : IDebugInfoWriter
  {
    /// <summary>
    /// Creates a new instance of the <see cref="DebugInfoWriter" /> class.
    /// </summary>
    /// <param name="definitionsTable">The table containing all definitions.</param>
    /// <param name="blockNumberProvider">The allocated block numbers for linker symbols.</param>
    /// <param name="streamFactory">The used stream factory.</param>
    /// <param name="builderParams">The parameters for the builder.</param>
    /// <param name="debugContext">The debug context.</param>
    public DebugInfoWriter([CanBeNull] IDefinitionsTable definitionsTable, [CanBeNull] IBlockNumberProvider blockNumberProvider,
      [NotNull] IStreamFactory streamFactory, [NotNull] BuilderParams builderParams, [NotNull] ProtoDebugContext debugContext)
    {
      DefinitionsTable = definitionsTable;
      BlockNumberProvider = blockNumberProvider;
      StreamFactory = streamFactory;
      BuilderParams = builderParams;
      DebugContext = debugContext;
    }

    /// <inheritdoc />
    public DebugSymbols WriteDebugInfo(IMC7plusModule module)
    {
      // Data block DIBlocks and extern variables need both the definitions table and block
      // numbers, so both steps are skipped together when either is missing.
      if (DefinitionsTable != null && BlockNumberProvider != null)
      {
        // Must run before ResolveExternVariables, which looks up each data block's DIBlock by name
        // with Single and throws if it was not created here.
        CreateDIDataBlocks();
        ResolveExternVariables();
      }
      if (BlockNumberProvider != null)
      {
        // Functions left unlinked get their OB or FC number here; GetBlockNumber throws a
        // BuilderException for a symbol that never had a number allocated or reserved.
        ResolveMissingBlockNumbers();
      }

      // Builds every function's code body DI before the container is serialized, so the written
      // file includes them.
      BuildDebugInfos(module);

      return WriteDebugInfoProtobufFormat();
    }

    private DebugSymbols WriteDebugInfoProtobufFormat()
    {
      const string debugInfoFileName = "debuginfo.dat";

      using (var debugInfoStream = StreamFactory.Create(debugInfoFileName))
      {
        DebugContext.Container.WriteTo(debugInfoStream);
        // Truncates the file to what was just written, so a reused stream holding older, longer
        // content does not keep stale bytes after the container.
        debugInfoStream.SetLength(debugInfoStream.Position);
        // Rewinds so the HMAC is computed over the whole serialized container, not from the end of
        // the stream.
        debugInfoStream.Position = 0;
        using (var hasher = new HMACSHA256(KeyHMacForSymbolInformation))
        {
          // The resulting hash is returned in DebugSymbols together with the file name, so it
          // always covers exactly the bytes of debuginfo.dat.
          hasher.ComputeHash(debugInfoStream);
          // The text form is written only as an extra; the returned symbols always refer to the
          // binary file.
          if (BuilderParams.OutputFormat.HasFlag(OutputFormat.Text))
          {
            const string debugInfoTextFileName = "debuginfo.txt";
            using (var textStream = StreamFactory.Create(debugInfoTextFileName))
            {
              LLVMDwarfFormatter.Format(DebugContext.Container, textStream);
            }
          }
          return new DebugSymbols(debugInfoFileName, hasher.Hash);
        }
      }
    }

    [NotNull]
    private static readonly byte[] KeyHMacForSymbolInformation =
    {
      0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
      0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
      0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    [NotNull]
    private IStreamFactory StreamFactory { get; }

    /// <summary>
    /// Gets the table containing all definitions.
    /// </summary>
    [CanBeNull]
    private IDefinitionsTable DefinitionsTable { get; }

    /// <summary>
    /// The allocated block numbers for linker symbols.
    /// </summary>
    [CanBeNull]
    private IBlockNumberProvider BlockNumberProvider { get; }

    /// <summary>
    /// Gets the used builder parameters.
    /// </summary>
    [NotNull]
    private BuilderParams BuilderParams { get; }

    /// <summary>
    /// Gets the debug context holding the protobuf container and additional unlinked symbols.
    /// </summary>
    [NotNull]
    private ProtoDebugContext DebugContext { get; }

    /// <summary>
    /// Functions without a code body DI builder are skipped.
    /// </summary>
    private static void BuildDebugInfos(IMC7plusModule module)
    {
      foreach (var diBuilder in
        from function
          in module.Functions
        where function.CodeBodyDIBuilder != null
        select function.CodeBodyDIBuilder)
      {
        diBuilder.Build();
      }
    }

    /// <summary>
    /// Creates DIBlocks for all data blocks in the project.
    /// </summary>
    private void CreateDIDataBlocks()
    {
      // Each DIBlock gets a fresh id from the debug context; extern variables later refer to the
      // block through that id.
      foreach (var item in DefinitionsTable.GetDefinitionsOfType<DataBlock>())
      {
        var dataBlockName = item.Name.ToString();
        var blockNumber = BlockNumberProvider.GetBlockNumber(BlockType.DB, (LinkerSymbol)dataBlockName);
        DebugContext.Container.Blocks.Add(new DIBlock
        {
          Id = DebugContext.GetNextId(),
          Name = dataBlockName,
          Signature = ByteString.CopyFrom(item.Signature),
          BlockType = DIBlock.Types.BlockType.Db,
          BlockNr = blockNumber
        });
      }
    }

    /// <summary>
    /// Links all required class instances in data blocks to the DIVariable of the object itself.
    /// </summary>
    private void ResolveExternVariables()
    {
      foreach (var item in DebugContext.UnlinkedExternVariables)
      {
        var linkerSymbol = item.Key;
        // It's a data block variable.
        if (!(DefinitionsTable.GetDefinition(linkerSymbol) is LinkableAllocation dataBlockData))
        {
          continue;
        }

        var diVariableInfo = item.Value;
        var pointer = dataBlockData.Allocation;
        // The owning data block is taken from the allocation's address symbol, not from the
        // variable's own linker symbol.
        var dbName = pointer.Address.Symbol.Value.ToString();
        var dbNumber = BlockNumberProvider.GetBlockNumber(BlockType.DB, (LinkerSymbol)dbName);
        var blockInfo = DebugContext.Container.Blocks.Single(b => b.Name == dbName);

        // The offset is stored in bits, as given by OffsetBits.
        diVariableInfo.DirectAddress = new DIDirectAddress
        {
          Area = pointer.Address.Area.ToProto(),
          Offset = pointer.Address.Offset.OffsetBits,
          BlockRef = blockInfo.Id,
          Db = dbNumber
        };
      }
    }

    private void ResolveMissingBlockNumbers()
    {
      foreach (var item in DebugContext.UnlinkedFunctions)
      {
        var linkerSymbol = item.Key;
        // Entry functions are numbered as OBs, all others as FCs.
        var blockType = item.Value.Block.BlockType == DIBlock.Types.BlockType.Ob ? BlockType.OB : BlockType.FC;
        item.Value.Block.BlockNr = BlockNumberProvider.GetBlockNumber(blockType, linkerSymbol);
      }
    }
  }
}
