using AX.Simatic.Loadable.Format;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.MC7plus.Writer.Loadable
{
    /// <inheritdoc />
    internal sealed class DataBlockWriter : IDataBlockWriter
    {
        /// <inheritdoc />
        public Simatic.Loadable.Format.DataBlock Write(DataBlock dataBlock, uint number)
        {
            var realms = new List<Realm>();

            // An empty memory yields no realm at all, so a block with only retained data writes a
            // single Retain realm.
            if (dataBlock.VolatileMemory.BitSize > 0U)
            {
                AddRealm(Area.Volatile, dataBlock.VolatileMemory, realms);
            }

            if (dataBlock.RetainMemory.BitSize > 0U)
            {
                AddRealm(Area.Retain, dataBlock.RetainMemory, realms);
            }

            return new Simatic.Loadable.Format.DataBlock(dataBlock.Name.ToString(), number, dataBlock.Timestamp, realms);
        }

        /// <summary>
        /// Adds a realm to realms.
        /// </summary>
        /// <param name="area">The area.</param>
        /// <param name="memory">The memory.</param>
        /// <param name="realms">The realms.</param>
        private static void AddRealm(Area area, [NotNull] IMemory memory, [NotNull][ItemNotNull] ICollection<Realm> realms)
        {
            const string blockSignature = "";

            // BitSize is rounded up to whole bytes, so a started byte counts as a whole one; for
            // example 20 bits gives a length of 3.
            var length = (memory.BitSize + 7U) / 8U;
            var chunks = new List<InitialValue>();
            foreach (var (offset, bytes) in memory.GetInitialValues())
            {
                // All-zero chunks are left out of the initial values, so only chunks holding a
                // nonzero byte are written.
                if (bytes.All(b => b == 0))
                {
                    continue;
                }

                // Only the byte part of the offset is written, so any bit position within the byte
                // is not carried.
                chunks.Add(new InitialValue((uint)offset.Bytes, bytes));
            }

            realms.Add(new Realm(area, length, chunks.ToArray(), blockSignature));
        }
    }
}
