/*
 * Holds the settings a Mc7PlusBuilder reads once in its constructor: the PLC target, the libraries
 * to import, and choices for code generation and output. Unset values default to full
 * optimization, binary output, no libraries and the PLC1500 target parameters.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus
{
    [PublicAPI]
    public class BuilderParams
    {
        public PlcTarget PlcTarget { get; set; }
        /// <summary>
        /// Enumerated again on every AddModule call, so a lazily computed sequence is evaluated
        /// each time.
        /// </summary>
        [NotNull] [ItemNotNull] public IEnumerable<ILibrary> Libraries { get; set; } = Enumerable.Empty<ILibrary>();
        public bool GenerateDebuggableCode { get; set; }
        public Optimizations Optimizations { get; set; } = Optimizations.Full;
        [CanBeNull] public byte[]? SimaticKeyOverride { get; set; }
        public bool CompileToLib { get; set; }
        public OutputFormat OutputFormat { get; set; } = OutputFormat.Binary;
        public bool GenerateUnusedFunctions { get; set; }
        public bool DumpMemoryLayout { get; set; }
        internal TargetParameters TargetParameters { get; set; } = TargetParameters.PLC1500;
    }
}
