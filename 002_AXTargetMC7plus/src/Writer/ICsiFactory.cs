/*
 * Creates a CsiStream that writes to a given output stream, and supplies a MAC as bytes plus an
 * additional MAC for a given MAC.
 */
using System.IO;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Writer {
    internal interface ICsiFactory {
        [NotNull]
        CsiStream CreateCsiStream([NotNull] Stream output);

        [NotNull]
        byte[] GetMac();

        [NotNull]
        byte[] GetAdditionalMac([NotNull] byte[] mac);
    }
}
