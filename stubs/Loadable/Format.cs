// Stand-in for the outside loadable-format assembly (namespace AX.Simatic.Loadable.Format): the blocks of a
// loadable set as 002 builds them. Each type keeps what it is built from.
using System.Collections.Generic;
using AX.Simatic.Loadable.Format.EventTypes;

namespace AX.Simatic.Loadable.Format
{
    /// <summary>
    /// The kind of a called block.
    /// </summary>
    public enum BlockType
    {
        Ob,
        Fc,
        Db,
        Sfb
    }

    /// <summary>
    /// The memory area of a data block realm.
    /// </summary>
    public enum Area
    {
        Volatile,
        Retain
    }

    /// <summary>
    /// A block of the loadable set.
    /// </summary>
    public abstract class Block
    {
        protected Block(string blockName, uint blockNumber)
        {
            BlockName = blockName;
            BlockNumber = blockNumber;
        }

        public string BlockName { get; }

        public uint BlockNumber { get; }
    }

    /// <summary>
    /// A block holding code.
    /// </summary>
    public abstract class CodeBlock : Block
    {
        protected CodeBlock(string blockName, uint blockNumber, string binaryLocation, uint binaryLength, long timestamp,
            IList<Callee> calleeList, byte[] mac, byte[] additionalMac, byte[] signature, byte[] optiInfo, byte[] longConstants)
            : base(blockName, blockNumber)
        {
            BinaryLocation = binaryLocation;
            BinaryLength = binaryLength;
            Timestamp = timestamp;
            CalleeList = calleeList;
            Mac = mac;
            AdditionalMac = additionalMac;
            Signature = signature;
            OptiInfo = optiInfo;
            LongConstants = longConstants;
        }

        /// <summary>
        /// The name of the binary file, empty when none was written.
        /// </summary>
        public string BinaryLocation { get; }

        public uint BinaryLength { get; }

        public long Timestamp { get; }

        public IList<Callee> CalleeList { get; }

        public byte[] Mac { get; }

        public byte[] AdditionalMac { get; }

        public byte[] Signature { get; }

        public byte[] OptiInfo { get; }

        /// <summary>
        /// The immediate long table, null when no binary was written.
        /// </summary>
        public byte[] LongConstants { get; }
    }

    /// <summary>
    /// A function (FC).
    /// </summary>
    public sealed class Function : CodeBlock
    {
        public Function(string blockName, uint blockNumber, string binaryLocation, uint binaryLength, long timestamp,
            IList<Callee> calleeList, byte[] mac, byte[] additionalMac, byte[] signature, byte[] optiInfo, byte[] longConstants,
            long codeSignature)
            : base(blockName, blockNumber, binaryLocation, binaryLength, timestamp, calleeList, mac, additionalMac, signature,
                optiInfo, longConstants)
        {
            CodeSignature = codeSignature;
        }

        public long CodeSignature { get; }
    }

    /// <summary>
    /// An organization block (OB), started either by an event or by a task configuration.
    /// </summary>
    public sealed class OrganizationBlock : CodeBlock
    {
        public OrganizationBlock(string blockName, uint blockNumber, string binaryLocation, uint binaryLength, long timestamp,
            IList<Callee> calleeList, byte[] mac, byte[] additionalMac, byte[] signature, EventBase @event, byte[] optiInfo,
            byte[] longConstants)
            : base(blockName, blockNumber, binaryLocation, binaryLength, timestamp, calleeList, mac, additionalMac, signature,
                optiInfo, longConstants)
        {
            Event = @event;
        }

        public OrganizationBlock(string blockName, uint blockNumber, string binaryLocation, uint binaryLength, long timestamp,
            IList<Callee> calleeList, byte[] mac, byte[] additionalMac, byte[] signature,
            OrganizationBlockConfiguration configuration, byte[] optiInfo, byte[] longConstants)
            : base(blockName, blockNumber, binaryLocation, binaryLength, timestamp, calleeList, mac, additionalMac, signature,
                optiInfo, longConstants)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// The starting event, null when the block has a configuration.
        /// </summary>
        public EventBase Event { get; }

        /// <summary>
        /// The task configuration, null when the block has an event.
        /// </summary>
        public OrganizationBlockConfiguration Configuration { get; }
    }

    /// <summary>
    /// A data block (DB) with one realm per non-empty memory area.
    /// </summary>
    public sealed class DataBlock : Block
    {
        public DataBlock(string blockName, uint blockNumber, long timestamp, IReadOnlyList<Realm> realms)
            : base(blockName, blockNumber)
        {
            Timestamp = timestamp;
            Realms = realms;
        }

        public long Timestamp { get; }

        public IReadOnlyList<Realm> Realms { get; }
    }

    /// <summary>
    /// One memory area of a data block with its initial values.
    /// </summary>
    public sealed class Realm
    {
        public Realm(Area area, uint length, InitialValue[] initialValues, string blockSignature)
        {
            Area = area;
            Length = length;
            InitialValues = initialValues;
            BlockSignature = blockSignature;
        }

        public Area Area { get; }

        /// <summary>
        /// The length in bytes.
        /// </summary>
        public uint Length { get; }

        public InitialValue[] InitialValues { get; }

        public string BlockSignature { get; }
    }

    /// <summary>
    /// Initial bytes at a byte offset of a realm.
    /// </summary>
    public sealed class InitialValue
    {
        public InitialValue(uint offset, byte[] value)
        {
            Offset = offset;
            Value = value;
        }

        public uint Offset { get; }

        public byte[] Value { get; }
    }

    /// <summary>
    /// A block called by a code block.
    /// </summary>
    public sealed class Callee
    {
        public Callee(BlockType blockType, uint blockNumber, byte[] signature)
        {
            BlockType = blockType;
            BlockNumber = blockNumber;
            Signature = signature;
        }

        public BlockType BlockType { get; }

        public uint BlockNumber { get; }

        public byte[] Signature { get; }
    }

    /// <summary>
    /// The debug-information file of the set and its hash.
    /// </summary>
    public sealed class DebugSymbols
    {
        public DebugSymbols(string fileName, byte[] hash)
        {
            FileName = fileName;
            Hash = hash;
        }

        public string FileName { get; }

        public byte[] Hash { get; }
    }

    /// <summary>
    /// The name and version of the producer of the set.
    /// </summary>
    public sealed class ProducerAssemblyVersion
    {
        public ProducerAssemblyVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        /// <summary>
        /// The version, may be null.
        /// </summary>
        public string Version { get; }
    }

    /// <summary>
    /// All blocks of a program with its debug symbols.
    /// </summary>
    public sealed class LoadableSet
    {
        public LoadableSet(IReadOnlyList<Block> blocks, DebugSymbols debugSymbols, ProducerAssemblyVersion producerAssemblyVersion)
        {
            Blocks = blocks;
            DebugSymbols = debugSymbols;
            ProducerAssemblyVersion = producerAssemblyVersion;
        }

        public IReadOnlyList<Block> Blocks { get; }

        public DebugSymbols DebugSymbols { get; }

        public ProducerAssemblyVersion ProducerAssemblyVersion { get; }
    }

    /// <summary>
    /// The task configuration of an organization block.
    /// </summary>
    public sealed class OrganizationBlockConfiguration
    {
        public OrganizationBlockConfiguration(string typeName, string[] pragmas, ConfigurationParameter[] parameters)
        {
            TypeName = typeName;
            Pragmas = pragmas;
            Parameters = parameters;
        }

        public string TypeName { get; }

        public string[] Pragmas { get; }

        public ConfigurationParameter[] Parameters { get; }
    }

    /// <summary>
    /// One parameter of a task configuration.
    /// </summary>
    public sealed class ConfigurationParameter
    {
        public ConfigurationParameter(string name, string value, string[] pragmas)
        {
            Name = name;
            Value = value;
            Pragmas = pragmas;
        }

        public string Name { get; }

        public string Value { get; }

        public string[] Pragmas { get; }
    }
}
