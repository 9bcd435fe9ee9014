/*
 * Extends the writer factory with function, catalog and debug-info writers for library output.
 */
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library {
    internal interface ILibraryWriterFactory : IWriterFactory {
        [NotNull]
        IFunctionWriter CreateFunctionWriter();

        [NotNull]
        ICatalogWriter CreateCatalogWriter();

        [NotNull]
        IDebugInfoWriter CreateDebugInfoWriter();
    }
}
