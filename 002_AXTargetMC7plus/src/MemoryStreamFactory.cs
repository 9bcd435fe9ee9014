/*
 * Keeps each created stream in memory under its name so that output written during a build can be
 * read back afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using JetBrains.Annotations;
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus
{
    public class MemoryStreamFactory : IStreamFactory
    {
        [NotNull] public IDictionary<string, MemoryStream> Streams { get; } = new Dictionary<string, MemoryStream>();

        public Stream Create(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Creating the same name again replaces the earlier stream.
            return Streams[name] = new MemoryStream();
        }

        [NotNull]
        public MemoryStream GetStream([NotNull] string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Returns an independent copy positioned at the start; an unknown name throws
            // KeyNotFoundException.
            return new MemoryStream(Streams[name].ToArray());
        }
    }
}
