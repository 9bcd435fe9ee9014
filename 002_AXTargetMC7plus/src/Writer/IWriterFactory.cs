/*
 * Base factory that yields a module writer; the library and loadable factories extend it.
 */
using JetBrains.Annotations;
using AX.Target.MC7plus.Builder;

namespace AX.Target.MC7plus.Writer {
    internal interface IWriterFactory{
        [NotNull]
        IModuleWriter CreateModuleWriter();
    }
}
