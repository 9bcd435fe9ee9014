/*
 * Writes a comment line with the current SAC and the instruction uid before each instruction, then
 * forwards the instruction to the wrapped ASCII writer. For SAC 26 and uid 7 the text is "// SAC
 * 26(0x1A) UID 7".
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    [ExcludeFromCodeCoverage]
    internal class SacASCIIWriter : Forwarder
    {
        private bool IsFirst { get; set; } = true;

        [NotNull]
        private TextWriter TextWriter { get; }

        [NotNull]
        private IMC7plusSACProvider SacProvider { get; }

        public SacASCIIWriter([NotNull] TextWriter textWriter, [NotNull] IMC7plusSACProvider sacProvider, [NotNull] IMC7plusExchange2 asciiWriter)
            : base(asciiWriter)
        {
            TextWriter = textWriter;
            SacProvider = sacProvider;
        }

        public override void BeginInstruction(int uid, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusOperator plusOperator, Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            var sac = this.SacProvider.GetCurrentSAC();

            var comment = $"// SAC {sac}(0x{sac:X}) UID {uid}";
            // The first comment ends with a line break, and later ones start with one instead, so
            // each comment begins on its own line after the text written for the previous
            // instruction.
            if (this.IsFirst)
            {
                this.TextWriter.WriteLine(comment);
                this.IsFirst = false;
            }
            else
            {
                this.TextWriter.Write($"{this.TextWriter.NewLine}{comment}");
            }

            base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
        }
    }
}
