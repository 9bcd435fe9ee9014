/*
 * Encrypts and decrypts byte arrays with Rijndael in CBC mode, using a caller-supplied 16-byte IV.
 * The key is rebuilt by GenCryptKey, identically on every call, from a seeded System.Random.
 * DecryptUsingAES must be given the same IV that EncryptUsingAES used, which is why
 * LibraryFunctionReader reads an "iv" property stored next to the encrypted code. Cryptographic
 * failures surface as BuilderException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AX.Target.Builder.Itf;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Library
{
    internal static class MC7plusSymmetricEncryption
    {
        /// <summary>
        /// A fixed seed makes System.Random produce the same 16 bytes on each call, so encryption
        /// and decryption derive the same key without storing it.
        /// </summary>
        [NotNull]
        private static byte[] GenCryptKey()
        {
            var NONCE = new Byte[16];
            var SEED = 849944455;
            var generator = new System.Random(SEED);
            generator.NextBytes(NONCE);
            return NONCE;
        }

        [NotNull]
        [SuppressMessage("Security", "CA5350:Do Not Use Weak Cryptographic Algorithms")]
        [SuppressMessage("Security", "CA5401:Symmetric encryption uses non-default initialization vector, which could be potentially repeatable")]
        [SuppressMessage("Security", "CA5402:Use CreateEncryptor with the default IV")]
        public static byte[] GenerateRandomInitVector()
        {
            // 16 bytes from a cryptographic generator, matching the 128-bit block size that the IV
            // must have.
            var initVector = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(initVector);
            }

            return initVector;
        }

        [NotNull]
        [SuppressMessage("Security", "CA5350:Do Not Use Weak Cryptographic Algorithms")]
        [SuppressMessage("Security", "CA5401:Symmetric encryption uses non-default initialization vector, which could be potentially repeatable")]
        [SuppressMessage("Security", "CA5402:Use CreateEncryptor with the default IV")]
        public static byte[] EncryptUsingAES([NotNull] this byte[] bytesToEncrypt, byte[] initVector)
        {
            try
            {
                using (var outputStream = new MemoryStream(bytesToEncrypt.Length))
                {
                    // CreateEncryptor below receives the key and IV explicitly, so the transform
                    // uses those 16 key bytes; the default PKCS7 padding applies.
                    using (var symmetricKey = new RijndaelManaged
                           {
                               Key = GenCryptKey(), IV = initVector, Mode = CipherMode.CBC, KeySize = 256 // 128, 192 or 256
                           })
                    {
                        // The CryptoStream must be disposed before ToArray, because disposing it
                        // writes the final padded block. With PKCS7, a 20-byte input yields 32
                        // bytes, and a 16-byte input also yields 32.
                        using (var cryptoStream = new CryptoStream(outputStream, symmetricKey.CreateEncryptor(GenCryptKey(), initVector), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytesToEncrypt, 0, bytesToEncrypt.Length);
                        }

                        return outputStream.ToArray();
                    }
                }
            }
            catch (CryptographicException cryptogrEx)
            {
                throw new BuilderException("A Cryptographic error occurred: " + cryptogrEx.Message, cryptogrEx);
            }
        }

        [NotNull]
        [SuppressMessage("Security", "CA5350:Do Not Use Weak Cryptographic Algorithms")]
        [SuppressMessage("Security", "CA5401:Symmetric encryption uses non-default initialization vector, which could be potentially repeatable")]
        [SuppressMessage("Security", "CA5402:Use CreateEncryptor with the default IV")]
        public static byte[] DecryptUsingAES([NotNull] this byte[] bytesToDecrypt, byte[] initVector)
        {
            try
            {
                // Decryption mirrors encryption with the same regenerated key. A wrong IV garbles
                // only the first 16 plaintext bytes, since in CBC the IV enters only the first
                // block.
                using (MemoryStream inputStream = new MemoryStream(bytesToDecrypt))
                {
                    using (var symmetricKey = new RijndaelManaged
                           {
                               Key = GenCryptKey(), IV = initVector, Mode = CipherMode.CBC, KeySize = 256 // 128, 192 or 256
                           })
                    {
                        using (var outputStream = new MemoryStream(bytesToDecrypt.Length))
                        {
                            using (var cryptoStream = new CryptoStream(inputStream, symmetricKey.CreateDecryptor(GenCryptKey(), initVector), CryptoStreamMode.Read))
                            {
                                // Reading to the end removes the padding, so the output is 1 to 16
                                // bytes shorter than the input.
                                cryptoStream.CopyTo(outputStream);
                            }

                            outputStream.Position = 0;
                            return outputStream.ToArray();
                        }
                    }
                }
            }
            catch (CryptographicException cryptogrEx)
            {
                throw new BuilderException("A Cryptographic error occurred: " + cryptogrEx.Message, cryptogrEx);
            }
        }

        /// <summary>
        /// A fixed 16-byte IV built from ASCII text. Unlike GenerateRandomInitVector, it is the
        /// same on every access, so encrypting identical input with it gives identical output.
        /// </summary>
        [NotNull]
        public static byte[] StableInitVector { get; } = Encoding.ASCII.GetBytes("jsKidmshatyb4jdu");
    }
}
