using Siemens.Simatic.Lang.CodeGenPlus;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Exchange;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Code
{
    internal class BasicBlock : IBasicBlock
    {
        [NotNull]
        private BufferedExchanger Instructions { get; set; }

        public ILabel Label { get; }

        /// <summary>
        /// Writes a <see cref="Builder.Itf.BasicBlock"/> to MC7+ code.
        /// </summary>
        /// <param name="label">A label to identify this block.</param>
        /// <param name="instructions">Instructions to copy using the writer.</param>
        public BasicBlock([NotNull] ILabel label, [NotNull] BufferedExchanger instructions)
        {
            Label = label;
            Instructions = instructions;
        }

        /// <summary>
        /// Swapping the buffer keeps the label, so jumps aimed at this block still land on it while
        /// its code changes.
        /// </summary>
        public void Replace([NotNull] BufferedExchanger buffer)
        {
            Instructions = buffer;
        }

        /// <summary>
        /// Only the buffer held at call time is written, so any Replace must come before this call.
        /// </summary>
        public void WriteTo([NotNull] IMC7plusExchange2 output)
        {
            Instructions.WriteBuffer(output);
        }
    }
}
