using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus
{
    // Technical Data and Instructions for the S7-1200 A(5v8.5) and CPU 1500 (5.3) Controllers
    // S7-1500, S7-1500F, S7-1500T: Device Descriptions for Ex and Non-Ex
    internal struct TargetParameters
    {
        public int LanguageLevel { get; private set; }
        public int InstructionSubset { get; private set; }
        /// <summary>
        /// Slot counts per memory location; the Location keys match those of NativeBlockSlots.
        /// </summary>
        [NotNull] public IDictionary<Location, uint> NativeSlots { get; private set; }
        [NotNull] public IDictionary<Location, uint> NativeBlockSlots { get; private set; }
        public int MaxStructureNesting { get; private set; }
        public int MaxStructureMembers { get; private set; }
        public int MaxStackSizeBytes { get; private set; }
        public int MaxCalleeListEntries { get; private set; }
        public int MaxDBLengthBytes { get; private set; }
        public int MaxLabels { get; private set; }
        public int MaxArrayDimensions { get; private set; }
        /// <summary>
        /// Uses four components (major, minor, build, revision) as its constructor arguments show,
        /// unlike the three-part semantic versions in the rest of the backend.
        /// </summary>
        public Version OptimizationInfoVersion { get; private set; }

        /// <summary>
        /// Static instance shared by every builder: a struct with private setters, so a copy taken
        /// from it cannot be changed, but both dictionaries are shared mutable references.
        /// </summary>
        public static TargetParameters PLC1500 { get; } = new TargetParameters
        {
		LanguageLevel = 6,  // Appendix/LanguageLevels
        InstructionSubset = 5, // Instruction type pdf, Support of instruction set levels (of RLO related instructions)
        MaxStructureNesting = 8,
        MaxStructureMembers = 16384,
        MaxStackSizeBytes = 16384,  // Manual, Technical Data
        MaxCalleeListEntries = 8192,
        MaxDBLengthBytes = 16777216,   // User manual, DB nesting
        MaxLabels = 8192, // Device Descriptions, For all interfaces: Max. 8192
        MaxArrayDimensions = 6,

        NativeSlots = new Dictionary<Location, uint>
        {
            [Location.Temp] = 64, // Device Descriptions, Local data of a code block: Max. 15 360 bytes
            [Location.Global] = 32, // Device Descriptions, Max. number of data blocks: 10 000
            [Location.Static] = 32, // same as static data blocks
            [Location.Param] = 32, // Device Descriptions, Distinction between data and code block in L stack: # 16
            [Location.Timer] = 8, // Max. number of available timers: 2 048 
            [Location.Counter] = 8, // Max. number of available counters: 2 048 
            [Location.ForeignDB] = 32, // same as global data blocks
        },
        NativeBlockSlots = new Dictionary<Location, uint>
        {
            [Location.Temp] = 64, // Device Descriptions, Distinction between data and code block in L stack: # 15
            [Location.Global] = 64, // same as Param
            [Location.Static] = 64, // same as Param
            [Location.Param] = 64, // Device Descriptions, Distinction between data and code block in L stack: # 15
            [Location.Timer] = 64, // same as Param
            [Location.Counter] = 32, // Device Descriptions, Distinction between data and code block in L stack: # 17
            [Location.ForeignDB] = 64, // same as Param
        },
        OptimizationInfoVersion = new Version(1, 0, 0, 0),
    };
    }
}
