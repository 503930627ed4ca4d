/*
 * Imports a certificate's RSA or P-384 ECDSA private key into a new persisted key of a named CNG
 * key storage provider, deletes such a key by container name, and builds the reader-qualified
 * container names both use. Import picks the algorithm from the public key OID, creates a key
 * named with the current local time, copies the private blob into it and finalizes it.
 * DeleteKeyPair opens the key by the same qualified name and deletes it. Key handles are closed in
 * finally blocks and provider handles by using blocks.
 */
using DalneVo.Exceptions;
using PInvoke;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static PInvoke.NCrypt;

namespace DalneVo.Utils
{
    internal class SharedCrypto
    {
        private const string BCRYPT_RSAPRIVATE_BLOB = "RSAPRIVATEBLOB";
        private const string BCRYPT_ECDSAPRIVATE_BLOB = "ECCPRIVATEBLOB";

        /// <summary>
        /// Returns true on success and hands back contName without the reader prefix, the form
        /// DeleteKeyPair takes; every failure is thrown rather than reported through the return
        /// value.
        /// </summary>
        public static bool ImportPrivKey(X509Certificate2 certWithPrivKey, string providerName, string readerName, out string contName)
        {
            if (certWithPrivKey is null || !certWithPrivKey.HasPrivateKey) throw new ArgumentException("Certificate is null or has not private key included");

            SafeKeyHandle safeKey = null;

            try
            {
                string publicKeyOid = certWithPrivKey.PublicKey.Oid.Value;

                string algorithm = "";
                // RSA and EC (P-384 ECDSA) key OIDs pass here; any other algorithm throws before
                // a provider is opened.
                if (publicKeyOid == "1.2.840.113549.1.1.1")
                {
                    algorithm = "RSA";
                }
                else if (publicKeyOid == "1.2.840.10045.2.1")
                {
                    algorithm = "ECDSA_P384";
                }
                else
                {
                    throw new DalneVoException("Unsupported key algorithm " + publicKeyOid);
                }

                using (SafeProviderHandle safeProviderHandle = NCryptOpenStorageProvider(providerName, NCryptOpenStorageProviderFlags.None))
                {
                    // The container name depends only on the local time to the second, so two
                    // imports within the same second produce the same name.
                    string dtNow = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    contName = $"Objekt {dtNow}";
                    string fullContainerName = SharedCrypto.GetFullContainerName(readerName, contName);
                    // The key is created under the algorithm name chosen above but holds no key
                    // material until the blob property is set and NCryptFinalizeKey runs.
                    var res = NCryptCreatePersistedKey(safeProviderHandle, out safeKey, algorithm, fullContainerName, LegacyKeySpec.None, NCryptCreatePersistedKeyFlags.None);
                    if (res != SECURITY_STATUS.ERROR_SUCCESS)
                    {
                        throw new Win32Exception((int)res);
                    }

                    if (publicKeyOid == "1.2.840.113549.1.1.1")
                    {
                        using (var cngKey = certWithPrivKey.GetRSAPrivateKey() as RSACng)
                        {
                            if (cngKey == null)
                            {
                                throw new Exception($"Failed to init private key");
                            }

                            var rsaParameters = cngKey.ExportParameters(true);
                            // The certificate's CNG key is exported as a generic private blob and
                            // written to the new key as the property named by the RSA private-blob
                            // constant.
                            var blob = cngKey.Key.Export(CngKeyBlobFormat.GenericPrivateBlob);
                            res = NCrypt.NCryptSetProperty(safeKey, SharedCrypto.BCRYPT_RSAPRIVATE_BLOB, blob, blob.Length, 0);
                            if (res != SECURITY_STATUS.ERROR_SUCCESS)
                            {
                                throw new Win32Exception((int)res);
                            }
                        };
                    }
                    else if (publicKeyOid == "1.2.840.10045.2.1")
                    {
                        using (var cngKey = certWithPrivKey.GetECDsaPrivateKey() as ECDsaCng)
                        {
                            if (cngKey == null)
                            {
                                throw new Exception($"Failed to init private key");
                            }

                            var ecParameters = cngKey.ExportParameters(true);
                            // Creation already named the P-384 algorithm, so any other key size is
                            // refused here, after the persisted key exists but before it is
                            // finalized.
                            if (cngKey.KeySize != 384)
                            {
                                throw new UnsupportedEccCurveException($"Curve {cngKey.KeySize} is not supported");
                            }

                            var blob = cngKey.Key.Export(CngKeyBlobFormat.GenericPrivateBlob);
                            res = NCrypt.NCryptSetProperty(safeKey, SharedCrypto.BCRYPT_ECDSAPRIVATE_BLOB, blob, blob.Length, 0);
                            if (res != SECURITY_STATUS.ERROR_SUCCESS)
                            {
                                throw new Win32Exception((int)res);
                            }
                        };
                    }
                    else
                    {
                        throw new DalneVoException("Unsupported key algorithm " + publicKeyOid);
                    }

                    // Finalizing after the private blob is set makes the persisted key usable in
                    // the provider.
                    res = NCryptFinalizeKey(safeKey, NCryptFinalizeKeyFlags.None);
                    if (res != SECURITY_STATUS.ERROR_SUCCESS)
                    {
                        throw new Win32Exception((int)res);
                    }
                    return true;
                }

            }
            finally
            {
                // Runs on every exit path, including exceptions thrown after
                // NCryptCreatePersistedKey, so an opened key handle is closed either way.
                safeKey?.Close();
            }
        }

        /// <summary>
        /// contName goes through the same qualification as in ImportPrivKey, so the short name
        /// returned there finds the same key.
        /// </summary>
        public static void DeleteKeyPair(string providerName, string readerName, string contName)
        {
            SafeKeyHandle safeKey = null;
            try
            {
                using (SafeProviderHandle safeProviderHandle = NCryptOpenStorageProvider(providerName, NCryptOpenStorageProviderFlags.None))
                {
                    string fullContainerName = SharedCrypto.GetFullContainerName(readerName, contName);
                    var res = NCryptOpenKey(safeProviderHandle, out safeKey, fullContainerName, LegacyKeySpec.None, NCryptOpenKeyFlags.None);
                    if (res != SECURITY_STATUS.ERROR_SUCCESS)
                    {
                        throw new Win32Exception((int)res);
                    }

                    res = NCryptDeleteKey(safeKey, NCryptDeleteKeyFlags.None);
                    if (res != SECURITY_STATUS.ERROR_SUCCESS)
                    {
                        throw new Win32Exception((int)res);
                    }
                }
            }
            finally
            {
                safeKey?.Close();
            }
        }

        /// <summary>
        /// A non-empty name without the \\.\ prefix becomes \\.\Name\, e.g. Reader1 gives
        /// \\.\Reader1\; null, empty or already prefixed names come back unchanged.
        /// </summary>
        public static string GetFullReaderName(string readerName)
        {
            if (!string.IsNullOrEmpty(readerName) && !readerName.Contains(@"\\.\"))
            {
                return $@"\\.\{readerName}\";
            }

            return readerName;
        }

        /// <summary>
        /// A container name already containing \\.\ counts as fully qualified; otherwise the reader
        /// prefix is prepended, and with a null or empty reader the name stays as it is.
        /// </summary>
        public static string GetFullContainerName(string readerName, string containerName)
        {
            if (!string.IsNullOrEmpty(containerName) && !containerName.Contains(@"\\.\"))
            {
                return GetFullReaderName(readerName) + containerName;
            }

            return containerName;
        }
    }
}
