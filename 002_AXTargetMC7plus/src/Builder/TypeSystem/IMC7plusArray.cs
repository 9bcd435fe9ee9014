/*
 * Array types for MC7plus: a read-only view of dimensions, element type and sizes, and a builder
 * that adds dimensions, sets element initializers and builds the array.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusArray : IMC7plusType {
        Dimension this[int index] {get;}
        int DimensionCount {get;}
        IMC7plusType ElementType {get;}
        uint PaddedBitSizeOfElementType {get;}
        uint CountOfElements {get;}
    }

    internal interface IMC7plusArrayTypeBuilder : IArrayTypeBuilder {
        /// <summary>
        /// Re-declared with new so the call returns the MC7plus builder and calls chain without
        /// casts.
        /// </summary>
        new IMC7plusArrayTypeBuilder AddDimension(int lowerBound, int upperBound);

        IMC7plusArrayTypeBuilder SetInitializers([NotNull, ItemNotNull] IEnumerable<IMemoryInitializer> elementInitializers);

        new IMC7plusArray Build();
    }
}
