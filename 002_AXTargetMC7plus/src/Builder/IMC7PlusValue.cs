/*
 * Extends IValue with a bit size and a non-null MC7plus type, and makes values comparable to each
 * other through IEquatable.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder
{
    internal interface IMC7PlusValue : IValue, IEquatable<IMC7PlusValue>
    {
        uint BitSize { get; }
        [NotNull] IMC7plusType Type { get; }
    }
}
