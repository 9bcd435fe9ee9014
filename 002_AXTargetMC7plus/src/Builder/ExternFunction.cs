/*
 * Represents a function that already exists as compiled binary, so the builder can reference and
 * call it without generating a body. The constructor takes the binary data with the parameter
 * slots, callee list and immediate memory. It loads the immediate bytes into that memory and
 * prepares lazy decoding of the binary into basic blocks. ResolveCallParameters must run before
 * the call-parameter members are used, because it fills ReturnParameter, InstanceParameter and
 * CallParameters by matching formal parameters to the named slots. Members that would build or
 * place code or values throw NotSupportedException, and Finish may succeed only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AX.MC7plus.BinaryExchange;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Exchange.CFG;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;
using Attribute = AX.Target.Builder.Itf.Attribute;
using BasicBlock = AX.Target.MC7plus.Code.BasicBlock;
using IMC7plusExchange2 = Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus.IMC7plusExchange2;
using Label = AX.Target.MC7plus.Code.Label;
using Scope = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Scope;

namespace AX.Target.MC7plus.Builder
{
  [DebuggerDisplay("Extern {" + nameof(Name) + "}")]
  internal class ExternFunction : IMC7plusFunction, IAttributable, IFinishable, IDefinition
  {
    /// <summary>
    /// Holds the attributes read and added through the IAttributable members.
    /// </summary>
    private AttributeContainer attributes;

    private readonly BinaryData binaryData;

    /// <summary>
    /// Decoded on the first read of BasicBlocks, so the binary is parsed only when blocks are asked
    /// for, and then once.
    /// </summary>
    [NotNull]
    private readonly Lazy<BasicBlock[]> readBasicBlocks;

    public ExternFunction(BlockType blockType, in FullyQualifiedName name, in LinkerSymbol linkerSymbol,
      [NotNull] IReadOnlyCollection<(string name, NativeSlot slot)> parameterSlots, [NotNull] ICalleeList calleeList,
      [NotNull] IImmediateMemory immediateMemory, in BinaryData binaryData)
    {
      BlockType = blockType;
      Name = name;
      Symbol = linkerSymbol;
      ParameterSlots = parameterSlots;
      CalleeList = calleeList;
      ImmediateMemory = immediateMemory;
      this.binaryData = binaryData;
      // The ImmediateLongs bytes are written into the given memory at construction, before any
      // block is decoded.
      ImmediateMemory.SetBytes(this.binaryData.ImmediateLongs);
      readBasicBlocks = ReadBasicBlocksFromBinary();
    }

    public FullyQualifiedName Name { get; }

    public LinkerSymbol Symbol { get; }

    public bool IsIntrinsic { get; set; }

    public BlockType BlockType { get; }

    public ICalleeList CalleeList { get; }

    /// <summary>
    /// FrameLength times 8; for example, a FrameLength of 12 gives 96.
    /// </summary>
    public uint LocalBitSize => CallSignatureData.FrameLength * 8u;

    public CallSignatureData CallSignatureData => binaryData.CallSignature;

    public byte[] Signature => CallSignatureData.FunctionSignature;

    public byte[] OptimizationInfo => binaryData.OptiInfo;

    public Scheduling? Scheduling => null;

    public TaskConfiguration TaskConfiguration => null;

    public IImmediateMemory ImmediateMemory { get; }

    /// <summary>
    /// These memory areas belong only to functions with a generated body, so each of these getters
    /// throws.
    /// </summary>
    public IMemory StaticMemory
    {
      get => throw new NotSupportedException($"Cannot get {nameof(StaticMemory)} in extern function.");
    }

    public IMemory RetainMemory
    {
      get => throw new NotSupportedException($"Cannot get {nameof(RetainMemory)} in extern function.");
    }

    public IReadOnlyCollection<BasicBlock> BasicBlocks => readBasicBlocks.Value;

    public ILocalMemory LocalMemory
    {
      get => throw new NotSupportedException($"Cannot get {nameof(LocalMemory)} in extern function.");
    }

    public IMemory ExternMemory
    {
      get => throw new NotSupportedException($"Cannot get {nameof(ExternMemory)} in extern function.");
    }

    [NotNull]
    public IReadOnlyCollection<(string name, NativeSlot slot)> ParameterSlots { get; }

    private bool IsFinished { get; set; }

    public byte[] Binary => binaryData.Binary;

    public CallParameter ReturnParameter { get; private set; }

    public CallParameter InstanceParameter { get; private set; }
    /// <summary>
    /// Empty until ResolveCallParameters runs; ReturnParameter and InstanceParameter also stay null
    /// until then.
    /// </summary>
    public IReadOnlyList<CallParameter> CallParameters { get; private set; } = Array.Empty<CallParameter>();

    public void ResolveCallParameters(Parameter? formalReturn, IEnumerable<Parameter>? formalParameters)
    {
      // Null when there is no formal return, so no non-null slot name is then matched as the
      // return.
      string returnName = formalReturn?.Name;

      formalParameters ??= Enumerable.Empty<Parameter>();

      // A lookup by name lets each slot find its formal parameter; parameters that share a name
      // fall into one group.
      ILookup<string, Parameter> paramLookup = formalParameters.ToLookup(p => p.Name);

      CallParameter CreateCallParameter(NativeSlot slot, Parameter formalParameter)
      {
        IMC7plusType callType = formalParameter.Type.AsMC7plusType();
        // For a pointer type the size comes from the pointee, so a pointer to a 64-bit struct
        // gives a slot of 64 bits.
        var callSize = callType is MC7plusPointerType pt ? pt.Pointee.BitSize : callType.BitSize;
        // Both slots share location, number, type and size and differ only in scope: NotSpecified
        // for the actual slot, In for the formal slot.
        var actualSlot = new NativeSlot(Scope.NotSpecified, slot.Location, slot.Number, callType, callSize);
        var formalSlot = new NativeSlot(Scope.In, slot.Location, slot.Number, callType, callSize);
        return new CallParameter(formalParameter, actualSlot, formalSlot, callType);
      }

      var callParams = new List<CallParameter>();

      foreach ((string slotName, NativeSlot slot) in ParameterSlots)
      {
        // A slot whose name equals the formal return's name becomes ReturnParameter and is kept
        // out of CallParameters.
        if (Equals(returnName, slotName))
        {
          ReturnParameter = CreateCallParameter(slot, formalReturn);
        }
        else
        {
          // Single throws unless exactly one formal parameter carries this slot name, so each
          // non-return slot needs exactly one match.
          Parameter formalParam = paramLookup[slotName].Single();
          CallParameter callParam = CreateCallParameter(slot, formalParam);

          if (formalParam.IsInstance)
          {
            // The instance parameter is still added to CallParameters; if several are marked as
            // instance, the last one is kept.
            InstanceParameter = callParam;
          }
          callParams.Add(callParam);
        }
      }

      // Slot order fixes the order of CallParameters; formal parameters that have no slot are left
      // out.
      CallParameters = callParams;
    }

    public CallParameter GetCallParameterWithReturn(string name)
    {
      // The return parameter is checked first, so a name it shares with an ordinary parameter
      // resolves to the return.
      var result = ReturnParameter != null && ReturnParameter.Name == name
        ? ReturnParameter
        : CallParameters.FirstOrDefault(p => p.Name == name);

      if (result == null)
      {
        throw new BuilderException($"'{Symbol}' has no formal parameter {name}");
      }

      return result;
    }

    public IEnumerable<CallParameter> GetCallParametersWithReturn()
    {
      foreach (CallParameter param in CallParameters)
      {
        yield return param;
      }

      // Ordinary parameters come first, and the return, when present, comes last.
      if (ReturnParameter != null)
      {
        yield return ReturnParameter;
      }
    }

    public IEnumerable<Attribute> GetAttributes()
    {
      return attributes.GetAll();
    }

    public bool TryGetAttribute(string key, out Attribute pragma)
    {
      return attributes.TryGet(key, out pragma);
    }

    public void AddAttribute(in Attribute attribute)
    {
      attributes.Add(attribute);
    }

    public NativeSlot CreatePointer(IMC7plusType type, uint bitSize)
    {
      throw new NotSupportedException($"Cannot {nameof(CreatePointer)} in extern function.");
    }

    public NativeSlot Dereference(Pointer pointer)
    {
      throw new NotSupportedException($"Cannot {nameof(Dereference)} in extern function.");
    }

    public NativeSlot CreateValue(IMC7plusType type)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateValue)} in extern function.");
    }

    public NativeSlot CreateValue(Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location location, IMC7plusType type)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateValue)} in extern function.");
    }

    public uint GetNextLabelId()
    {
      throw new NotSupportedException($"Cannot {nameof(GetNextLabelId)} in extern function.");
    }

    public ICodeBodyDIBuilder CodeBodyDIBuilder
    {
      // Extern functions have no debug-info builder: reading gives null, and setting throws.
      get => null;
      set => throw new NotSupportedException($"Cannot set {nameof(CodeBodyDIBuilder)} in extern function.");
    }

    public IMC7PlusValue GetNamedValue(string name)
    {
      // ReturnParameter may be null here, and the null-conditional name check skips it; an unknown
      // name gives null rather than an exception.
      return CallParameters.Append(ReturnParameter).FirstOrDefault(p => Equals(p?.Name, name))?.BlockSlot;
    }

    public IBasicBlockBuilder CreateBasicBlockBuilder()
    {
      throw new NotSupportedException($"Cannot {nameof(CreateBasicBlockBuilder)} in extern function.");
    }

    public IBasicBlock CreateAssemblerBlock(string assembler)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateAssemblerBlock)} in extern function.");
    }

    public void AddBasicBlock(IBasicBlock basicBlock)
    {
      throw new NotSupportedException($"Cannot {nameof(AddBasicBlock)} in extern function.");
    }

    public IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateStaticNamedValue)} in extern function.");
    }

    public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateRetentiveNamedValue)} in extern function.");
    }

    public IValue CreateImmediate(IType type, IReadOnlyList<byte> value)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateImmediate)} in extern function.");
    }

    public IValue CreateNamedValue(string name, IType type, IInitializer initializer = null)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateNamedValue)} in extern function.");
    }

    public IValue CreateExternNamedValue(FullyQualifiedName name, IType type)
    {
      throw new NotSupportedException($"Cannot {nameof(CreateExternNamedValue)} in extern function.");
    }

    public void SetValueInitializer(string name, IInitializer initializer)
    {
      throw new NotSupportedException($"Cannot {nameof(SetValueInitializer)} in extern function.");
    }

    public void Finish()
    {
      // A second call to Finish throws instead of being ignored.
      if (IsFinished)
      {
        throw new InvalidOperationException($"{nameof(ExternFunction)} '{Name}' is already finished.");
      }
      IsFinished = true;
    }

    [NotNull]
    private Lazy<BasicBlock[]> ReadBasicBlocksFromBinary()
    {
      return new Lazy<BasicBlock[]>(() =>
      {
        // The binary is copied into a fresh stream so the reader can start at position 0.
        using (var binaryStream = new MemoryStream(binaryData.Binary.Length))
        {
          binaryStream.Write(binaryData.Binary, 0, binaryData.Binary.Length);
          binaryStream.Position = 0;

          // One buffered exchanger serves as both receivers of the graph builder and records the
          // instructions as they are read, so each block can later take its own range.
          var bufferedReceiver = new BufferedExchanger();
          var cfgBuilder = new ControlFlowGraphBuilder(bufferedReceiver, bufferedReceiver);
          AxExchangeBinaryReader.Read(binaryStream, cfgBuilder);

          ControlFlowGraph controlFlowGraph = cfgBuilder.BuildControlFlowGraph();

          // The array is two shorter than the block count, matching the entry and exit blocks
          // skipped below.
          BasicBlock[] result = new BasicBlock[controlFlowGraph.Blocks.Count - 2];

          var position = 0;
          // Blocks are ordered by StartSac so the array follows that order; each block keeps its
          // graph id as its label.
          foreach (MC7plusBasicBlock block in controlFlowGraph.Blocks.OrderBy(block => block.StartSac))
          {
            if (!block.IsEntryBlock && !block.IsExitBlock)
            {
              // Only the instructions between this block's StartSac and EndSac go into its own
              // exchanger.
              IEnumerable<Action<IMC7plusExchange2>> instructionRange = bufferedReceiver.GetInstructionRange(block.StartSac, block.EndSac);

              result[position] = new BasicBlock(new Label((uint)block.Id), new BufferedExchanger(instructionRange));
              position++;
            }
          }

          return result;
        }
      });
    }

    /// <summary>
    /// Explicit interface member that forwards to the public AddAttribute.
    /// </summary>
    void IAttributable.AddAttribute(in Attribute attribute)
    {
      AddAttribute(in attribute);
    }

    /// <summary>
    /// Immutable bundle of the compiled pieces: the call signature, the binary, OptiInfo and
    /// ImmediateLongs.
    /// </summary>
    public readonly struct BinaryData
    {
      public CallSignatureData CallSignature { get; }

      [NotNull]
      public byte[] Binary { get; }

      [NotNull]
      public byte[] OptiInfo { get; }

      [NotNull]
      public byte[] ImmediateLongs { get; }

      public BinaryData(CallSignatureData callSignature, [NotNull] byte[] binary, [NotNull] byte[] optiInfo,
        [NotNull] byte[] immediateLongs)
      {
        CallSignature = callSignature;
        Binary = binary;
        OptiInfo = optiInfo;
        ImmediateLongs = immediateLongs;
      }
    }
  }
}
