/*
 * Extends the writer factory for loadable output with OB writers set up from a scheduling or a
 * task configuration, plus writers for other code blocks, data blocks and debug info.
 */
using AX.Target.Builder.Itf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Loadable {
    internal interface ILoadableWriterFactory : IWriterFactory {
        [NotNull]
        ICodeBlockWriter CreateOBWriter(in Scheduling scheduling);

        [NotNull]
        ICodeBlockWriter CreateOBWriter(TaskConfiguration taskConfiguration);

        [NotNull]
        ICodeBlockWriter CreateCodeBlockWriter();

        [NotNull]
        IDataBlockWriter CreateDBWriter();

        [NotNull]
        IDebugInfoWriter CreateDebugInfoWriter();
    }
}
