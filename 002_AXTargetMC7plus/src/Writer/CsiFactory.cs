using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Writer
{
    /// <summary>
    /// Creates the CSI streams of the code blocks and gives the MAC over the streams of the current
    /// block: an HMAC-SHA256 under the key of the PLC target over the bytes written through the CSI
    /// streams created since the last <see cref="GetMac"/>.
    /// </summary>
    internal class CsiFactory : ICsiFactory
    {
        /// <summary>
        /// Set by <see cref="Initialize"/>, which must come before the first MAC.
        /// </summary>
        private byte[] Key { get; set; }

        /// <summary>
        /// The CSI streams of the current block; <see cref="GetMac"/> empties it.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        private List<CsiStream> BlockStreams { get; } = new List<CsiStream>();

        /// <param name="mc7PlusFactory">Not used: the streams are created here.</param>
        public CsiFactory([NotNull] IFactory mc7PlusFactory)
        {
        }

        /// <summary>
        /// Takes the key of the target: <see cref="PlcTarget.KeyProvidedAsIs"/> uses
        /// <paramref name="simaticKeyOverride"/> as it is, every other target the key the
        /// <paramref name="keyKeeper"/> derives from the target's name or, when an override is
        /// given, the HMAC-SHA256 of the target's name under the override.
        /// </summary>
        public void Initialize([NotNull] KeyKeeper keyKeeper, PlcTarget plcTarget, [CanBeNull] byte[] simaticKeyOverride)
        {
            if (plcTarget == PlcTarget.KeyProvidedAsIs)
            {
                Key = simaticKeyOverride;
                return;
            }

            Key = simaticKeyOverride == null
                ? keyKeeper.GetKey(plcTarget.ToString())
                : HMACSHA256.HashData(simaticKeyOverride, Encoding.UTF8.GetBytes(plcTarget.ToString()));
        }

        public CsiStream CreateCsiStream(Stream output)
        {
            var csiStream = new CsiStream(output);
            BlockStreams.Add(csiStream);
            return csiStream;
        }

        /// <summary>
        /// The streams are read after they were disposed: a closed memory stream still gives its
        /// bytes.
        /// </summary>
        public byte[] GetMac()
        {
            using var hmac = new HMACSHA256(Key);
            foreach (var csiStream in BlockStreams)
            {
                var bytes = csiStream.ToArray();
                hmac.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }

            hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            BlockStreams.Clear();
            return hmac.Hash;
        }

        public byte[] GetAdditionalMac(byte[] mac)
        {
            return HMACSHA256.HashData(Key, mac);
        }
    }
}
