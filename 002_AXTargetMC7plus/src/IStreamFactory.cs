using System.IO;
using JetBrains.Annotations;

namespace AX.Target.MC7plus
{
    /// <summary>
    ///     A stream factory used to create an output stream, which can be used to write additional information to a produced
    ///     assemby file.
    ///     The name of the output stream will be that of output assembly file, but with extension replaced with a given
    ///     extension.
    /// </summary>
    [PublicAPI]
    public interface IStreamFactory
    {
        /// <summary>
        ///     Creates a stream for additional files corresponding to the produced output assembly file,
        ///     but with extension replaced with a given extension
        /// </summary>
        /// <param name="name">the extension, which replaces existing one</param>
        /// <returns>stream for a given extension, opened for write</returns>
        [NotNull]
        Stream Create([NotNull] string name);
    }
}
