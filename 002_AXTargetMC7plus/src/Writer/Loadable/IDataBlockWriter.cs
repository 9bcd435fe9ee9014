/*
 * Converts a DataBlock and a number into the loadable-format DataBlock of the same name.
 */
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Loadable {
    internal interface IDataBlockWriter {
        [NotNull]
        AX.Simatic.Loadable.Format.DataBlock Write([NotNull] DataBlock dataBlock, uint number);
    }
}
