using System;

namespace AX.Target.MC7plus
{
    /// <summary>
    ///     Specifies the output format of ByteCodeGenerator
    /// </summary>
    [JetBrains.Annotations.PublicAPI]
    [Flags]
    public enum OutputFormat
    {
        /// <summary>
        ///     Produces a machine readable output stream
        /// </summary>
        Binary = 1 << 0,

        /// <summary>
        ///     Produces a human readable output stream
        /// </summary>
        Text = 1 << 1,

        /// <summary>
        ///     Produces a human readable output stream with SAC and (optionally) location information.
        /// </summary>
        TextWithSac = 1 << 2 | Text,
    }
}
