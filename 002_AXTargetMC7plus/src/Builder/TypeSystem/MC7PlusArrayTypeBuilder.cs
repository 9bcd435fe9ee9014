/*
 * Collects dimensions and element initializers for one array type, then Build turns them into a
 * single MC7PlusArray. The constructor replaces the element type with the alignment provider's
 * allocated type and computes the padded element size once. The array's default initializer is
 * then created by the type system. Once Build has passed its checks, every later call on the
 * builder throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Builder to build new <see cref="IMC7plusArray"/>.
    /// </summary>
    internal class MC7PlusArrayTypeBuilder : IMC7plusArrayTypeBuilder
    {
        /// <summary>
        /// Set by Build; CheckBuildingFinished rejects all further use once it is true.
        /// </summary>
        private bool finished;

        private FullyQualifiedName Name { get; }

        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        [NotNull]
        private IMC7plusTypeSystem TypeSystem { get; }

        [NotNull]
        private IList<Dimension> Dimensions { get; } = new List<Dimension>();

        [NotNull]
        private IMC7plusType ElementType { get; }

        [NotNull]
        private IEnumerable<IInitializer> ElementInitializers { get; set; } = Array.Empty<IInitializer>();

        private TargetParameters TargetParameters { get; }

        private uint BitSizeOfElementType { get; }

        public MC7PlusArrayTypeBuilder(
            FullyQualifiedName name,
            [NotNull] IMC7plusType elementType,
            [NotNull] IAlignmentProvider alignmentProvider,
            [NotNull] IMC7plusTypeSystem typeSystem,
            TargetParameters targetParameters
        )
        {
            Name = name;
            AlignmentProvider = alignmentProvider ?? throw new ArgumentNullException(nameof(alignmentProvider));
            TypeSystem = typeSystem ?? throw new ArgumentNullException(nameof(typeSystem));
            ElementType = AlignmentProvider.GetAllocatedType(elementType);
            TargetParameters = targetParameters;

            // Stored as the per-element stride that MC7PlusArray multiplies by the element count
            // to get its BitSize.
            BitSizeOfElementType = AlignmentProvider.GetAlignedOffset(ElementType, ElementType.BitSize);
        }

        #region IArrayTypeBuilder

        /// <inheritdoc />
        public IArrayTypeBuilder AddAttribute(in Attribute attribute)
        {
            // The attribute is discarded, but calls after Build still throw.
            CheckBuildingFinished();
            return this;
        }

        #endregion

        #region IArrayTypeBuilder

        /// <inheritdoc />
        public IMC7plusArrayTypeBuilder AddDimension(int lowerBound, int upperBound)
        {
            // Runs before the finished check, so bad bounds throw the bound error even after
            // Build. Equal bounds are allowed: [5..5] holds one element.
            if ((upperBound - lowerBound) < 0)
            {
                throw new BuilderException("Array dimension must be at least 1 element");
            }

            CheckBuildingFinished();

            Dimensions.Add(new Dimension(lowerBound, upperBound));

            return this;
        }

        public IMC7plusArrayTypeBuilder SetInitializers(IEnumerable<IMemoryInitializer> elementInitializers)
        {
            CheckBuildingFinished();
            // Kept as given; the sequence is only enumerated when Build passes it to
            // CreateArrayInitializer.
            ElementInitializers = elementInitializers ?? throw new ArgumentNullException(nameof(elementInitializers));
            return this;
        }

        /// <summary>
        /// Cast is deferred, so an initializer that is not an IMemoryInitializer fails only when
        /// the sequence is enumerated during or after Build, not here.
        /// </summary>
        IArrayTypeBuilder IArrayTypeBuilder.SetInitializers(IEnumerable<IInitializer> elementInitializers) => SetInitializers(elementInitializers.Cast<IMemoryInitializer>());

        /// <inheritdoc />
        public IMC7plusArray Build()
        {
            // Both dimension-count checks come before the finished check and leave the builder
            // usable if they fail.
            if (Dimensions.Count == 0)
            {
                throw new BuilderException("Cannot build array with 0 dimensions.");
            }

            if (Dimensions.Count > TargetParameters.MaxArrayDimensions)
            {
                throw new BuilderException($"Cannot build array with more than {TargetParameters.MaxArrayDimensions} dimensions.");
            }

            CheckBuildingFinished();
            // Set before construction, so a failure while creating the initializer still leaves
            // the builder closed.
            finished = true;

            var res = new MC7PlusArray(Name, Dimensions.ToArray(), ElementType, BitSizeOfElementType);
            // Assigned after construction because the initializer is created from the finished
            // array.
            res.DefaultInitializer = (IMemoryInitializer) TypeSystem.CreateArrayInitializer(res, ElementInitializers);

            return res;
        }

        #endregion

        #region IArrayTypeBuilder

        [ExcludeFromCodeCoverage]
        IArrayTypeBuilder IArrayTypeBuilder.AddDimension(int lowerBound, int upperBound) => AddDimension(lowerBound, upperBound);

        [ExcludeFromCodeCoverage]
        IType IArrayTypeBuilder.Build() => Build();

        #endregion

        private void CheckBuildingFinished()
        {
            if (finished)
            {
                throw new BuilderException("Type has already been built. TypeBuilder is invalid.");
            }
        }

        [ExcludeFromCodeCoverage]
        IArrayTypeBuilder IArrayTypeBuilder.AddAttribute(in Attribute attribute)
        {
            return AddAttribute(in attribute);
        }
    }
}
