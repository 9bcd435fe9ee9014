/*
 * Builds an interface descriptor whose shell is created up front, so GetForwardDeclaration can
 * hand it out before Build. The builder collects base interfaces in order and a function count.
 * Build sets the bases, walks them to find the secondary bases for the lattice, then gives the
 * descriptor a vtable with FunctionCount UInt16 entries. It returns the descriptor together with a
 * VTableResolver for that vtable. After a successful Build, every further call throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// A builder used to create new <see cref="MC7plusInterfaceDescriptor"/>.
    /// </summary>
    internal class MC7plusInterfaceTypeBuilder : IInterfaceTypeBuilder
    {
        private bool finished;

        [NotNull]
        private MC7plusInterfaceDescriptor InterfaceDecl { get; }

        [NotNull]
        [ItemNotNull]
        private IList<MC7plusInterfaceDescriptor> BaseInterfaces { get; } = new List<MC7plusInterfaceDescriptor>();

        [NotNull]
        public IMC7plusTypeSystem TypeSystem { get; }

        private int FunctionCount { get; set; }

        public MC7plusInterfaceTypeBuilder(in FullyQualifiedName name, [NotNull] IMC7plusTypeSystem typeSystem)
        {
            // The type id comes from the name's hash code.
            InterfaceDecl = MC7plusInterfaceDescriptor.New(in name, (uint) name.GetHashCode());
            TypeSystem = typeSystem;
        }

        #region IInterfaceTypeBuilder

        /// <inheritdoc />
        public IInterfaceTypeBuilder AddAttribute(in Attribute attribute)
        {
            CheckBuildingFinished();
            return this;
        }

        /// <inheritdoc />
        public IInterfaceTypeBuilder AddBaseInterface(IType @interface)
        {
            if (@interface == null)
            {
                throw new ArgumentNullException(nameof(@interface));
            }

            CheckBuildingFinished();

            // The cast throws InvalidCastException for other IType implementations. Order matters:
            // the first base added becomes the single-inheritance base.
            BaseInterfaces.Add((MC7plusInterfaceDescriptor) @interface);

            return this;
        }

        /// <inheritdoc />
        public IInterfaceTypeBuilder SetFunctionCount(int count)
        {
            CheckBuildingFinished();
            // The count is not validated here; it becomes the vtable's entry count.
            FunctionCount = count;
            return this;
        }

        /// <inheritdoc />
        public IType GetForwardDeclaration()
        {
            // Returned unchanged before and after Build; its body and bases are only filled in by
            // Build.
            return InterfaceDecl;
        }

        /// <inheritdoc />
        public (IType, IVirtualFunctionResolver) Build()
        {
            CheckBuildingFinished();

            // Must come before BuildInterfaceDescriptor, which starts its walk from
            // InterfaceDecl.BaseInterfaces.
            InterfaceDecl.BaseInterfaces = BaseInterfaces.ToArray();

            var vTable = BuildInterfaceDescriptor();

            finished = true;

            return (InterfaceDecl, new VTableResolver(vTable));
        }

        #endregion

        private void CheckBuildingFinished()
        {
            if (finished)
            {
                throw new BuilderException("Type has already been built. TypeBuilder is invalid.");
            }
        }

        [NotNull]
        private VTableType BuildInterfaceDescriptor()
        {
            // Each queued interface is marked whether it is not the first base interface of its parent;
            // only those marked interfaces are collected.
            var baseInterfaceQueue = new Queue<(MC7plusInterfaceDescriptor, bool)>();
            // The interface itself is queued as not secondary, so it never joins its own lattice.
            baseInterfaceQueue.Enqueue((InterfaceDecl, false));
            var inheritanceLattice = new List<MC7plusInterfaceDescriptor>();

            while (baseInterfaceQueue.Count > 0)
            {
                var (descriptor, isSecondary) = baseInterfaceQueue.Dequeue();
                if (isSecondary)
                {
                    inheritanceLattice.Add(descriptor);
                }

                for (var i = 0; i < descriptor.BaseInterfaces.Count; ++i)
                {
                    var baseInterface = descriptor.BaseInterfaces[i];
                    // FirstOrDefault yields (null, false) when no entry matches, so this only asks
                    // whether the base is still waiting in the queue. Entries already dequeued are
                    // not checked. For example, with I:[A, B], A:[C], B:[C], C is queued from A,
                    // then skipped from B, and the lattice ends as [B].
                    var (decl, queuedSecondary) = baseInterfaceQueue.FirstOrDefault(d => d.Item1 == baseInterface);
                    if (decl == null && !queuedSecondary)
                    {
                        baseInterfaceQueue.Enqueue((baseInterface, i > 0));
                    }
                }
            }

            // The vtable is named after the interface, with FunctionCount slots typed UInt16.
            var vTable = VTableType.New($"$vTable_{InterfaceDecl.Name}", TypeSystem.UInt16, FunctionCount);
            InterfaceDecl.SetBody(TypeSystem, vTable, inheritanceLattice);
            return vTable;
        }

        [ExcludeFromCodeCoverage]
        IInterfaceTypeBuilder IInterfaceTypeBuilder.AddAttribute(in Attribute attribute)
        {
            return AddAttribute(in attribute);
        }
    }
}
