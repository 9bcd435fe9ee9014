/*
 * Collects all protobuf debug-info elements in one DIContainer and hands out element ids from a
 * single counter. Ids start at 1 and rise by one per GetNextId call, so files, namespaces and
 * other elements built through one context never share an id. Source files are kept once per
 * case-insensitive name, and namespaces once per case-insensitive name within a scope. Functions
 * and extern variables whose linkage is resolved later are parked in two dictionaries keyed by
 * linker symbol.
 */
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf.DebugInfo;
using Google.Protobuf;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    internal class ProtoDebugContext {
        public DIContainer Container { get; } = new DIContainer();

        /// <summary>
        /// Starts at 1, and each GetNextId call returns the current value before incrementing it.
        /// </summary>
        private long CurrentId { get; set; } = 1;

        public Ref GetNextId() {
            return new Ref() { Id = CurrentId++ };
        }

        public Dictionary<LinkerSymbol, DIFunction> UnlinkedFunctions = new();
        public Dictionary<LinkerSymbol, DIVariable> UnlinkedExternVariables = new();

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same symbol is registered twice.
        /// </summary>
        public void AddElementWithDelayedLinkage(in LinkerSymbol symbol, DIFunction function) {
            UnlinkedFunctions.Add(symbol, function);
        }

        public void AddElementWithExternLinkage(in LinkerSymbol symbol, DIVariable externVariable)
        {
            UnlinkedExternVariables.Add(symbol, externVariable);
        }

        /// <summary>
        /// Keyed by the lower-cased source name, so names that differ only in case map to one
        /// DIFile.
        /// </summary>
        private Dictionary<string, DIFile> Files { get; } = new Dictionary<string, DIFile>();

        public DISourceLocation CreateSourceLocation(DebugLocation location) {
            // DebugLocation.None yields an empty source location, and no file entry is created for
            // it.
            if (location == DebugLocation.None) {
                return new DISourceLocation();
            }
            var lowerCaseSourceFilename = location.SourceName.ToLowerInvariant();
            if (!Files.TryGetValue(lowerCaseSourceFilename, out var file)) {
                // The first spelling seen becomes the stored file name; its checksum bytes are
                // copied into a ByteString.
                file = new DIFile() {
                    Id = GetNextId(),
                    File = location.SourceName,
                    Checksum = ByteString.CopyFrom(location.SourceChecksum),
                };
                Container.Files.Add(file);

                Files.Add(lowerCaseSourceFilename, file);
            }
            // Line and column are the start position of the location; the end position is not
            // carried over.
            return new DISourceLocation() { File = file.Id, Line = location.StartLine, Col = location.StartColumn };
        }

        public DINamespace GetOrCreateNamespace(string name, DINamespace currentScope) {
            // Matches the name case-insensitively within the same parent scope id. SingleOrDefault
            // throws if two stored namespaces match.
            var existingNamespace = Container.Namespaces.SingleOrDefault(e => String.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) && e.Scope.Equals(currentScope.Id));
            if (existingNamespace != null) {
                return existingNamespace;
            }

            var newNamespace = new DINamespace() {
                Id = GetNextId(),
                Name = name,
                Scope = currentScope.Id,
            };

            Container.Namespaces.Add(newNamespace);
            return newNamespace;
        }
    }
}
