using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using CodeGenPlus = Siemens.Simatic.Lang.CodeGenPlus;
using Location = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location;

namespace AX.Target.MC7plus.Builder
{
    internal interface IMC7plusFunction : IFunction, IAttributable, IFinishable, IDefinition
    {
        bool IsIntrinsic { get; }
        BlockType BlockType { get; }
        
        [NotNull] ICalleeList CalleeList { get; }

        uint LocalBitSize { get; }

        /// <summary>
        /// Byte signature of the function, passed the same way as the signature of intern callee
        /// entries.
        /// </summary>
        [NotNull] byte[] Signature { get; }

        Scheduling? Scheduling { get; }

        TaskConfiguration TaskConfiguration { get; }

        [NotNull] IImmediateMemory ImmediateMemory { get; }
        [NotNull] IMemory StaticMemory { get; }
        [NotNull] IMemory RetainMemory { get; }
        [NotNull] ILocalMemory LocalMemory { get; }
        [NotNull] IMemory ExternMemory { get; }

        /// <summary>
        /// Null when the function returns no value; GetCallParameterWithReturn also covers the
        /// return parameter.
        /// </summary>
        [CanBeNull] CallParameter ReturnParameter { get; }
        [NotNull, ItemNotNull] IReadOnlyList<CallParameter> CallParameters { get; }
        [CanBeNull] CallParameter InstanceParameter { get; }
        
        /// <seealso cref="KnownAttributes.Slot"/>
        /// <seealso cref="KnownAttributes.Offset"/>
        /// <seealso cref="SlotAttributeValue"/>
        /// <seealso cref="OffsetAttributeValue"/>
        [NotNull] CallParameter GetCallParameterWithReturn([NotNull] string name);
        [NotNull] IEnumerable<CallParameter> GetCallParametersWithReturn();

        /// <summary>
        /// Gets basic blocks in the order they got initialized.(Not VirtualEntryBlock/VirtualExitBlock)
        /// </summary>
        [NotNull, ItemNotNull] IReadOnlyCollection<BasicBlock> BasicBlocks { get; }

        [NotNull] NativeSlot CreatePointer([NotNull] IMC7plusType type, uint bitSize);
        [NotNull] NativeSlot CreateValue([NotNull] IMC7plusType type);
        [NotNull] NativeSlot CreateValue(Location location, [NotNull] IMC7plusType type);

        /// <summary>
        /// Null when no value has this name.
        /// </summary>
        [CanBeNull] IMC7PlusValue GetNamedValue([NotNull] string name);

        uint GetNextLabelId();
        
        /// <summary>
        /// The debug info builder is stored here to be able to add debug info in the code body optimize pass
        /// The debug info itself cannot be added there as the builder may get complicated by the modifications done by the optimizer
        /// </summary>
        [CanBeNull] ICodeBodyDIBuilder CodeBodyDIBuilder { get; set; }
    }
}
