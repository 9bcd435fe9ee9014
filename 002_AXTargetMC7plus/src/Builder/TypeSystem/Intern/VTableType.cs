/*
 * Models a virtual function table as a one-dimensional array of function-pointer slots, one per
 * virtual function. The New factory sizes both the array dimension and the VirtualFunctions list
 * from the same count. GetVirtualFunctionIndex returns the slot a given function is stored in.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern {
    [DebuggerDisplay("{Name}")]
    internal class VTableType : MC7PlusArray {
        [NotNull]
        public static VTableType New([NotNull] string name, [NotNull] IMC7plusType funcPtrType, int virtualFunctionCount) {
            // The upper bound is count − 1, but never less than 0. For count 3 the dimension is
            // [0..2]; for count 0 it is [0..0], while VirtualFunctions has length 0.
            var dimensions = new[] { new Dimension(0, Math.Max(virtualFunctionCount - 1, 0)) };
            // Reads funcPtrType.BitSize as the element size, so the function-pointer type must
            // report a size. MC7plusPointerType would throw here.
            return new VTableType(name, dimensions, funcPtrType, funcPtrType.BitSize) {
                VirtualFunctions = new IMC7plusFunction[virtualFunctionCount],
                DefaultInitializer = NullInitializer.Instance,
            };
        }

        private VTableType([NotNull] string name, [NotNull] IReadOnlyList<Dimension> dimensions, [NotNull] IMC7plusType elementType, uint bitSizeOfElementType) : base(new FullyQualifiedName(name), dimensions, elementType, bitSizeOfElementType) {
        }

        [NotNull]
        public IMC7plusType FuncPtrType => this.ElementType;

        /// <summary>
        /// Backed by a fixed-length array: slots start null until assigned, and Add or Remove
        /// throws NotSupportedException.
        /// </summary>
        [NotNull, ItemNotNull]
        public IList<IMC7plusFunction> VirtualFunctions { get; private set; }

        /// <summary>
        /// Compares by reference and returns the first matching slot. It returns −1 when the
        /// function is not in the table.
        /// </summary>
        public int GetVirtualFunctionIndex([NotNull] IMC7plusFunction function) {
            for (int i = 0; i < this.VirtualFunctions.Count; i++) {
                if (this.VirtualFunctions[i] == function) {
                    return i;
                }
            }
            return -1;
        }
    }
}
