using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Exchange.CFG;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus.IndependentFragments;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer;

namespace AX.Target.MC7plus.Writer
{
    /// <summary>
    /// Writes the code body of one function into an exchange: the basic blocks are replayed through
    /// the spilling of virtual slots, the collection of the local data of the call signature and the
    /// label count, and, when a binary writer is given and debug info is built, through the TIS hint
    /// collector and the control flow graph builder.
    /// </summary>
    internal class BodyWriter
    {
        [NotNull]
        private BuilderParams BuilderParams { get; }

        /// <summary>
        /// Null for a pass that writes no binary, e.g. the text listing; such a pass gives no code
        /// addresses, so no debug info is collected in it.
        /// </summary>
        [CanBeNull]
        private IMC7plusBinaryWriter BinaryWriter { get; }

        /// <param name="mc7PlusFactory">Not used: this writer creates nothing from it.</param>
        /// <param name="optimizerFactory">Not used: no optimizer is run, the optimizer information
        /// comes from the target parameters.</param>
        /// <param name="builderParams">The parameters for the builder.</param>
        /// <param name="binaryWriter">The binary writer that receives the output, if any.</param>
        public BodyWriter(
            [NotNull] IFactory mc7PlusFactory,
            [NotNull] IMC7PlusOptimizerFactory optimizerFactory,
            [NotNull] BuilderParams builderParams,
            [CanBeNull] IMC7plusBinaryWriter binaryWriter)
        {
            BuilderParams = builderParams;
            BinaryWriter = binaryWriter;
        }

        /// <summary>
        /// Writes the body of <paramref name="function"/> into <paramref name="output"/> (nothing is
        /// written when it is null) and returns the packed call signature and the optimizer
        /// information. A library function is re-emitted as it was read and keeps its stored
        /// call signature and optimizer information.
        /// </summary>
        public (byte[] Signature, byte[] OptiInfo) Write([NotNull] IMC7plusFunction function, [CanBeNull] IMC7plusExchange2 output)
        {
            output ??= NullExchanger.Instance;

            if (function is ExternFunction externFunction)
            {
                foreach (var basicBlock in externFunction.BasicBlocks)
                {
                    basicBlock.WriteTo(output);
                }

                return (externFunction.CallSignatureData.GetSignaturePacked(), externFunction.OptimizationInfo);
            }

            ICodeBodyDIBuilder codeBodyDIBuilder = BinaryWriter == null ? null : function.CodeBodyDIBuilder;
            ControlFlowGraphBuilder controlFlowGraphBuilder = null;
            if (codeBodyDIBuilder != null)
            {
                controlFlowGraphBuilder = new ControlFlowGraphBuilder(BinaryWriter, output);
                output = new TISHintCollector(controlFlowGraphBuilder, BinaryWriter, (IExchanger)BinaryWriter, codeBodyDIBuilder);
            }

            var labelCounter = new LabelCounter(output);
            var localDataCollector = new CallSignatureLocalDataCollector(labelCounter);
            // Spilling comes first, so the collector counts the local slots that remain.
            var spillingRewriter = new SpillingRewriter(localDataCollector, function.LocalMemory);

            foreach (var basicBlock in function.BasicBlocks)
            {
                basicBlock.WriteTo(spillingRewriter);
            }

            // Label ids count from 0, so the highest id must stay below the number of labels.
            if (labelCounter.MaxLabelNumber >= BuilderParams.TargetParameters.MaxLabels)
            {
                throw new BuilderException(
                    $"'{function.Name}' uses {labelCounter.MaxLabelNumber + 1} labels, more than the {BuilderParams.TargetParameters.MaxLabels} allowed.");
            }

            if (controlFlowGraphBuilder != null)
            {
                codeBodyDIBuilder.SetControlFlowGraph(controlFlowGraphBuilder.BuildControlFlowGraph());
            }

            // The local size is read after the replay, as spilling may have grown the local memory.
            var signature = localDataCollector.CreateBinarySignature(function.LocalBitSize, function.Signature).GetSignaturePacked();

            return (signature, CreateOptiInfo());
        }

        /// <summary>
        /// The optimizer information: the version of its format and the optimization level, one
        /// byte each.
        /// </summary>
        [NotNull]
        private byte[] CreateOptiInfo()
        {
            var version = BuilderParams.TargetParameters.OptimizationInfoVersion;
            return new[]
            {
                (byte)version.Major, (byte)version.Minor, (byte)version.Build, (byte)version.Revision,
                (byte)BuilderParams.Optimizations,
            };
        }
    }
}
