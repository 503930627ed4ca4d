/*
 * Reads and writes smart-card data through the Windows CryptoAPI provider named SecureStoreCSP:
 * the card number, key containers, certificates, enrollment requests and a per-key proof blob.
 * Most public methods first make sure ReaderName is set, calling ChooseReader, which asks the
 * provider for the reader and stores it in that shared property. GetFullReaderName and
 * GetFullContainerName then turn bare names into `\\.\reader\container` paths before
 * CryptAcquireContext. Each operation acquires its own provider context, and key handle where
 * needed, and frees them in finally blocks, key before context. Variable-length values are read in
 * two calls, a null buffer to learn the size and then a buffer of that size, and the async methods
 * run the synchronous ones via Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DalneVo.Exceptions;
using DalneVo.Utils;

namespace DalneVo.SecureStoreCsp
{
    /// <summary>
    /// Implements ISCardCrypto for SecureStoreCSP; no native handle outlives a call, so the only
    /// state kept between calls is the provider type and ReaderName.
    /// </summary>
    public class SecureStoreCrypto : ISCardCrypto
    {
        /// <summary>
        /// Static so IsSecureStoreCsp can open the provider without an instance; every
        /// CryptAcquireContext and CspParameters here passes this name.
        /// </summary>
        private static readonly string _providerName = "SecureStoreCSP";

        /// <summary>
        /// Provider type for the read paths (card number, containers, certificates, reader choice),
        /// while ImportRequest, ExportRequest, ImportCert and GetCardInfoQSCD pass _providerType
        /// from the constructor.
        /// </summary>
        private const uint ProvRsaFull = 1;
        /// <summary>
        /// Acquire flag used by nearly every context here; only ImportCert's retry context and the
        /// per-container context in GetCertificatesWithoutPrivateKey pass 0 instead.
        /// </summary>
        private const uint CryptVerifyContext = 0xF0000000;
        /// <summary>
        /// GetKeyContainers passes CryptFirst on its first enumeration call and CryptNext on every
        /// later one.
        /// </summary>
        private const uint CryptFirst = 1;
        private const uint CryptNext = 2;
        private const uint PpEnumContainers = 2;
        private const uint PpSmartcardReader = 43;
        /// <summary>
        /// Provider parameter read both by GetCardNumber and by ChooseReader.
        /// </summary>
        private const uint PpCardNumber = 0x10000021;
        /// <summary>
        /// Provider parameter written only on ImportCert's retry path, with the issuer ICF bytes as
        /// its value.
        /// </summary>
        private const uint PpEnrollment = 0x10000005;
        /// <summary>
        /// Key parameter holding the certificate as DER; written by ImportCert and read by
        /// GetKeyContainerCertificate.
        /// </summary>
        private const uint KpCertificate = 26;
        /// <summary>
        /// Key parameter written by ImportRequest and read back by ExportRequest; both treat its
        /// first byte as a leading field separate from the request.
        /// </summary>
        private const uint KpEnrollment = 0x10000020;
        /// <summary>
        /// Key parameter whose raw bytes GetCardInfoQSCD returns or hands to KeyProofParser.
        /// </summary>
        private const uint KpEnrollmentCcs = 0x10000000;
        /// <summary>
        /// Ends container enumeration quietly in GetKeyContainers instead of raising an error.
        /// </summary>
        private const int ErrorNoMoreItems = 259;
        /// <summary>
        /// ExportRequest, ImportCert and GetKeyContainerCertificate treat this error from
        /// CryptGetUserKey as an absent key rather than a failure.
        /// </summary>
        private const int NteNoKey = unchecked((int)0x8009000D);
        /// <summary>
        /// Treated as an absent parameter by ExportRequest, GetKeyContainerCertificate, and by
        /// ImportCert as the trigger for its issuer-ICF retry.
        /// </summary>
        private const int NteNotFound = unchecked((int)0x80090011);

        /// <summary>
        /// Provider type from enum ProviderType, stored as uint for sakes of convenience
        /// </summary>
        private readonly uint _providerType;

        /// <summary>
        /// Creates one instance of SecureStoreCrypto that policeses API for SecureStore CSP
        /// </summary>
        /// <param name="providerType">Provider type</param>
        /// <param name="readerName">Name of the reader.</param>
        public SecureStoreCrypto(ProviderType providerType, string readerName = null)
        {
            // Stored as uint because the CryptAcquireContext and CryptGetUserKey wrappers take the
            // type as uint.
            this._providerType = (uint)providerType;
            this.ReaderName = readerName;
        }

        /// <summary>
        /// May hold a bare reader name or one already starting with `\\.\`; GetFullReaderName
        /// accepts both, and ChooseReader fills it when it is empty or whitespace.
        /// </summary>
        public string ReaderName { get; set; }

        public string ProviderName { get => _providerName; }

        /// <summary>
        /// Opens the reader with no container and returns the card number string in the two-call
        /// pattern; any failing step throws Win32Exception.
        /// </summary>
        public string GetCardNumber()
        {
            // An empty or whitespace name makes ChooseReader pick and store the reader, so later
            // calls on this instance reuse that reader.
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }

            IntPtr hProv = IntPtr.Zero;
            try
            {
                // GetFullReaderName yields `\\.\Reader\` with nothing after the backslash, so the
                // context is on the reader itself, not on a container.
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullReaderName(), ProviderName, ProvRsaFull, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // The first call passes a null buffer only to learn the required length in slen.
                uint slen = 0;
                if (AdvApi.CryptGetProvParam(hProv, PpCardNumber, null, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // One extra character of room beyond the reported size for the string buffer.
                var sb = new StringBuilder(((int)slen) + 1);
                if (AdvApi.CryptGetProvParam(hProv, PpCardNumber, sb, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                return sb.ToString();
            }
            finally
            {
                // Freed in finally so the context is released whether the value was read or a step
                // threw; a failed release raises its own Win32Exception.
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        /// <summary>
        /// Lists every installed CSP on the machine, not only SecureStoreCSP, mapping provider name
        /// to provider type; returns null rather than an empty dictionary when none are found.
        /// </summary>
        public IDictionary<string, int> GetAllProviders()
        {
            var dict = new Dictionary<string, int>();
            var dwIndex = 0;
            var dwProvType = 1;
            var cbProvNameLen = 0;
            // Each pass asks first for the name length at dwIndex; the loop ends at the first
            // index where that sizing call fails. With two providers, indexes 0 and 1 are added
            // and index 2 ends the loop.
            while (AdvApi.CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref dwProvType, null, ref cbProvNameLen))
            {
                var pszProvName = new StringBuilder(cbProvNameLen);
                // dwIndex advances only here, after the sizing call for the same index succeeded.
                if (AdvApi.CryptEnumProviders(dwIndex++, IntPtr.Zero, 0, ref dwProvType, pszProvName, ref cbProvNameLen))
                {
                    // Dictionary.Add throws ArgumentException if the same provider name comes back
                    // twice.
                    dict.Add(pszProvName.ToString(), dwProvType);
                }
            }
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Enumerates container names on the chosen reader's card; returns null, not an empty list,
        /// when there are none, which callers check for.
        /// </summary>
        public IList<string> GetKeyContainers()
        {
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            List<string> list = new List<string>();
            IntPtr hProv = IntPtr.Zero;

            try
            {
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullReaderName(), ProviderName, ProvRsaFull, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                uint slen = 0;
                uint dwFlags = CryptFirst;
                // Sizing call with a null buffer; once it returns false for any reason the loop
                // ends and the names gathered so far are kept.
                while (AdvApi.CryptGetProvParam(hProv, PpEnumContainers, null, ref slen, dwFlags))
                {
                    var sb = new StringBuilder((int)slen + 1);
                    if (AdvApi.CryptGetProvParam(hProv, PpEnumContainers, sb, ref slen, dwFlags))
                    {
                        list.Add(sb.ToString());
                    }
                    else
                    {
                        // A fetch failing with ErrorNoMoreItems ends the list normally; any other
                        // error code is thrown.
                        var err = Marshal.GetLastWin32Error();
                        if (err == ErrorNoMoreItems)
                        {
                            break;
                        }
                        throw new System.ComponentModel.Win32Exception(err);
                    }
                    // Switched after the first item because CRYPT_FIRST restarts the enumeration
                    // from the start, which would keep returning the first container.
                    dwFlags = CryptNext;
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
            // Empty result becomes null to match GetCertificates and the other callers' null
            // checks.
            if (list.Count <= 0)
            {
                return null;
            }
            return list;
        }

        /// <summary>
        /// Gathers the certificates of every container by calling GetKeyContainersCertificates for
        /// each name; null when there are no containers or no certificates at all.
        /// </summary>
        public X509Certificate2Collection GetCertificates()
        {
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            var certs = new X509Certificate2Collection();
            // ReaderName is already set by this point, so GetKeyContainers enumerates the same
            // reader.
            var containers = GetKeyContainers();
            if (containers == null)
            {
                return null;
            }
            foreach (var containerName in containers)
            {
                var cert = GetKeyContainersCertificates(containerName);
                if (cert != null)
                {
                    foreach (var item in cert)
                    {
                        certs.Add(item);
                    }
                }
            }
            return certs.Count > 0 ? certs : null;
        }

        /// <summary>
        /// This provider offers no card root certificates; the async variant returns a task faulted
        /// with this exception.
        /// </summary>
        public X509Certificate2Collection GetCardRootCertificates()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the exchange and signature certificates of one container, or null when neither
        /// is present.
        /// </summary>
        public IList<X509Certificate2> GetKeyContainersCertificates(string containerName)
        {
            if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentNullException("containerName is null, empty or whitespace");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            var certsList = new List<X509Certificate2>();
            IntPtr hProv = IntPtr.Zero;
            try
            {
                // A bare container name is prefixed with the reader path, e.g. "C1" on reader "R"
                // becomes `\\.\R\C1`.
                var fullContainerName = GetFullContainerName(containerName);
                bool success = AdvApi.CryptAcquireContext(ref hProv, fullContainerName, ProviderName, ProvRsaFull, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // UseExistingKey makes the CSP open only a key already in the container; the
                // object is disposed when the try block ends.
                using var existingKey = new RSACryptoServiceProvider(new CspParameters((int)ProvRsaFull, ProviderName, fullContainerName) { Flags = CspProviderFlags.UseExistingKey });
                // Exchange is read before signature; each call returns null when its key or
                // certificate is absent.
                var exchangeCert = GetKeyContainerCertificate(ref hProv, (uint)KeySpec.AT_KEYEXCHANGE);
                var signatureCert = GetKeyContainerCertificate(ref hProv, (uint)KeySpec.AT_SIGNATURE);
                if (exchangeCert != null)
                {
                    certsList.Add(exchangeCert);
                }
                // Skips the signature certificate when it equals the exchange one, so a
                // certificate stored under both keys is listed once.
                if (signatureCert != null && !signatureCert.Equals(exchangeCert))
                {
                    certsList.Add(signatureCert);
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
            // Null instead of an empty list when the container holds no certificates.
            return certsList.Count > 0 ? certsList : null;
        }

        /// <summary>
        /// Stores a request text on the key of the given spec; returns true on success and throws
        /// Win32Exception on any failing step.
        /// </summary>
        public bool ImportRequest(string request, string containerName, KeySpec keySpec)
        {
            if (string.IsNullOrEmpty(request) || string.IsNullOrWhiteSpace(request))
            {
                throw new ArgumentNullException("request is null, empty or whitespace");
            }
            if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentNullException("containerName is null, empty or whitespace");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                // A bare container name is opened on the chosen reader, as `\\.\reader\container`.
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullContainerName(containerName), ProviderName, _providerType, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                // Unlike ExportRequest, a missing key here throws.
                success = AdvApi.CryptGetUserKey(hProv, (uint)keySpec, ref hKey);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                // Payload is one zero byte, then BitConverter's 4 bytes of request.Length, then
                // the UTF-8 text. For "ABC" on a little-endian machine: 00 03 00 00 00 41 42 43.
                var lst = new List<byte>();
                lst.Add(0);
                lst.AddRange(BitConverter.GetBytes(request.Length));
                lst.AddRange(Encoding.UTF8.GetBytes(request));

                success = AdvApi.CryptSetKeyParam(hKey, KpEnrollment, lst.ToArray(), 0);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                return true;
            }
            finally
            {
                // The key handle is destroyed before its context is released, in reverse order of
                // acquisition.
                if (hKey != IntPtr.Zero)
                {
                    if (!AdvApi.CryptDestroyKey(hKey))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        /// <summary>
        /// Reads back the bytes ImportRequest stored for the given key spec; returns null when the
        /// key or the stored value is absent, and throws for other errors.
        /// </summary>
        public byte[] ExportRequest(string containerName, KeySpec keySpec)
        {
            if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentNullException("containerName is null, empty or whitespace");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }

            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            int lastError;

            try
            {
                var fullContainerName = GetFullContainerName(containerName);
                bool success = AdvApi.CryptAcquireContext(ref hProv, fullContainerName, ProviderName, _providerType, CryptVerifyContext);
                if (!success)
                {
                    lastError = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                // A missing key does not throw; NteNoKey leads straight to a null result.
                success = AdvApi.CryptGetUserKey(hProv, (uint)keySpec, ref hKey);
                if (!success)
                {
                    lastError = Marshal.GetLastWin32Error();
                    // A missing key does not throw: it holds no request, so null is returned.
                    if (lastError != NteNoKey)
                    {
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                    return null;
                }
                uint len = 0;
                // A successful sizing call means the value exists; failure is handled after the
                // block.
                if (AdvApi.CryptGetKeyParam(hKey, KpEnrollment, null, ref len, 0))
                {
                    byte[] dataBuffer = new byte[(int)len];

                    if (!AdvApi.CryptGetKeyParam(hKey, KpEnrollment, dataBuffer, ref len, 0))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                    // Drops the first byte, the leading field ImportRequest writes, so the result
                    // starts at the length field. An 8-byte buffer yields 7 bytes.
                    byte[] data = new byte[dataBuffer.Length - 1];
                    Array.Copy(dataBuffer, 1, data, 0, data.Length);
                    return data;
                }
                // Sizing failed: NteNotFound means no request was stored and falls through to the
                // final null, other codes throw.
                lastError = Marshal.GetLastWin32Error();
                if (lastError != NteNotFound)
                {
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
            }
            finally
            {
                if (hKey != IntPtr.Zero)
                {
                    if (!AdvApi.CryptDestroyKey(hKey))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a DER certificate onto the key of the given spec. Returns 0 when the write, or
        /// its retry after the issuer ICF is stored, succeeds.
        /// </summary>
        public int ImportCert(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null)
        {
            // Container name and certificate bytes are checked before any reader or provider
            // access.
            if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentNullException("containerName is null, empty or whitespace");
            }
            if (certDer == null)
            {
                throw new ArgumentNullException("certDer is null");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }

            int lastError;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                // Opens the container on the chosen reader with the constructor's provider type.
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullContainerName(containerName), ProviderName, this._providerType, CryptVerifyContext);
                if (!success)
                {
                    lastError = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                success = AdvApi.CryptGetUserKey(hProv, (uint)keySpec, ref hKey);

                if (!success)
                {
                    lastError = Marshal.GetLastWin32Error();
                    // NteNoKey is not thrown here; execution goes on to the certificate write.
                    if (lastError != NteNoKey)
                    {
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
                // Writes the DER bytes as the key's certificate parameter.
                success = AdvApi.CryptSetKeyParam(hKey, KpCertificate, certDer, 0);
                if (!success)
                {
                    lastError = Marshal.GetLastWin32Error();
                    // The retry path runs only for NteNotFound and only when an issuer ICF was
                    // supplied; otherwise the original error code is thrown below.
                    if (lastError == NteNotFound && issuerIcf != null)
                    {
                        IntPtr hProv2 = IntPtr.Zero;

                        //When KP_ENROLLMENT value was missing during enrollment
                        try
                        {
                            // Second context on the reader alone, acquired with flags 0, used just
                            // to store the issuer ICF as a provider parameter.
                            success = AdvApi.CryptAcquireContext(ref hProv2, GetFullReaderName(), ProviderName, this._providerType, 0);
                            if (!success)
                            {
                                lastError = Marshal.GetLastWin32Error();
                                throw new System.ComponentModel.Win32Exception(lastError);
                            }
                            success = AdvApi.CryptSetProvParam(hProv2, PpEnrollment, issuerIcf, (uint)issuerIcf.Length);

                            if (!success)
                            {
                                lastError = Marshal.GetLastWin32Error();
                                throw new System.ComponentModel.Win32Exception(lastError);
                            }
                            // Retries the certificate write on the original key handle after the
                            // ICF is stored; a failure now throws.
                            success = AdvApi.CryptSetKeyParam(hKey, KpCertificate, certDer, 0);
                            if (!success)
                            {
                                lastError = Marshal.GetLastWin32Error();
                                throw new System.ComponentModel.Win32Exception(lastError);
                            }
                            // The retry succeeded, so the import did too.
                            return 0;
                        }
                        finally
                        {
                            // This release ignores its own result, unlike the main context's
                            // release below.
                            if (hProv2 != IntPtr.Zero)
                            {
                                AdvApi.CryptReleaseContext(hProv2, 0);
                            }
                        }
                    }
                    // Reached for any write failure other than NteNotFound, or for NteNotFound
                    // with no issuer ICF given.
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                // Success always returns 0; every failure throws, so no other value comes back.
                return 0;
            }
            finally
            {
                if (hKey != IntPtr.Zero)
                {
                    if (!AdvApi.CryptDestroyKey(hKey))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the key's raw proof blob; with encoded false returns it unchanged, else
        /// KeyProofParser re-encodes it by card version.
        /// </summary>
        public byte[] GetCardInfoQSCD(bool encoded, string containerName, KeySpec keySpec)
        {
            if (string.IsNullOrEmpty(containerName) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentNullException("containerName is null, empty or whitespace");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullContainerName(containerName), ProviderName, this._providerType, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // A missing key throws here, unlike ExportRequest and GetKeyContainerCertificate.
                success = AdvApi.CryptGetUserKey(hProv, (uint)keySpec, ref hKey);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                uint cbData = 0;
                // Sizing call with a null buffer; cbData then gives the exact array length.
                success = AdvApi.CryptGetKeyParam(hKey, KpEnrollmentCcs, null, ref cbData, 0);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                byte[] data = new byte[(int)cbData];
                success = AdvApi.CryptGetKeyParam(hKey, KpEnrollmentCcs, data, ref cbData, 0);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                if (!encoded)
                {
                    return data;
                }
                // Version detection comes from the blob itself; St35 and St37 share one encoder
                // that takes the version, St30 has its own, and any other version throws
                // UnsupportedCardVersionException.
                var cardVersion = KeyProofParser.GetCardVersion(data);
                if (cardVersion == CardVersion.St35 || cardVersion == CardVersion.St37)
                {
                    return KeyProofParser.EncodeStarcos35or37Proof(data, cardVersion);
                }
                if (cardVersion == CardVersion.St30)
                {
                    return KeyProofParser.EncodeStarcos30Proof(data);
                }
                throw new UnsupportedCardVersionException("Unsupported version of card");
            }
            finally
            {
                if (hKey != IntPtr.Zero)
                {
                    if (!AdvApi.CryptDestroyKey(hKey))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                if (hProv != IntPtr.Zero)
                {
                    if (!AdvApi.CryptReleaseContext(hProv, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        /// <summary>
        /// Store certificate based on certificate public key pair.
        /// For not stated key type will be used KEYEXCHANGE type.
        /// </summary>
        /// <param name="certDer">Certificate</param>
        /// <param name="issuerIcf">Issuer's ICF</param>
        /// <returns></returns>
        public bool FindContainerAndImportCert(byte[] certDer, byte[] issuerIcf = null)
        {
            if (certDer is null)
            {
                throw new ArgumentNullException("certDer", "certDer cannot be null");
            }
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            X509Certificate2 cert = new X509Certificate2(certDer);
            // Only the public parts, modulus and exponent, are exported; they are compared with
            // each container's public key.
            RSAParameters pubKey_cert = ((RSACryptoServiceProvider)cert.PublicKey.Key).ExportParameters(false);

            var containersList = GetKeyContainers();
            // No containers on the card means there is nowhere to store the certificate, so false.
            if (containersList == null) return false;

            var containerNameToUse = FindCertificateContainer(containersList, pubKey_cert, (int)KeySpec.AT_SIGNATURE);

            // ImportCert returns 0 or throws, so this is true once a matching signature container
            // exists; an exception from that import leaves this method.
            if (!string.IsNullOrWhiteSpace(containerNameToUse) && ImportCert(containerNameToUse, cert.RawData, KeySpec.AT_SIGNATURE, issuerIcf) == 0)
            {
                return true;
            }
            else
            {
                // Reached only when no container held a matching signature key, since a completed
                // import has already returned true.
                containerNameToUse = FindCertificateContainer(containersList, pubKey_cert, (int)KeySpec.AT_KEYEXCHANGE);

                if (!string.IsNullOrWhiteSpace(containerNameToUse) && ImportCert(containerNameToUse, cert.RawData, KeySpec.AT_KEYEXCHANGE, issuerIcf) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first container whose key of the given number has the same modulus and
        /// exponent as the certificate key, or null if none match.
        /// </summary>
        private string FindCertificateContainer(IList<string> containers, RSAParameters pubKey_cert, int keyNumber)
        {
            foreach (var cName in containers)
            {
                RSACryptoServiceProvider pubKey_container = null;
                try
                {
                    // Opened through the .NET CSP wrapper with the bare container name and the
                    // given key number, and only for a key that already exists.
                    pubKey_container = new RSACryptoServiceProvider(new CspParameters((int)ProvRsaFull)
                    {
                        KeyContainerName = cName,
                        KeyNumber = keyNumber,
                        Flags = CspProviderFlags.UseExistingKey,
                        ProviderName = this.ProviderName
                    });
                    RSAParameters k = pubKey_container.ExportParameters(false);
                    // Modulus and exponent are compared byte by byte; either mismatch moves on to
                    // the next container.
                    if (!pubKey_cert.Modulus.SequenceEqual(k.Modulus))
                    {
                        continue;
                    }
                    if (!pubKey_cert.Exponent.SequenceEqual(k.Exponent))
                    {
                        continue;
                    }
                    return cName;
                }
                catch (Exception)
                {
                    // Any exception, such as a container with no key of this number, skips that
                    // container instead of ending the search.
                    continue;
                }
                finally
                {
                    // Clear frees the CSP object for every container, whether it matched,
                    // mismatched or threw.
                    pubKey_container?.Clear();
                }
            }
            return null;
        }

        /// <summary>
        /// Collects exchange and signature certificates from each container through contexts
        /// acquired with flags 0. Returns null when there are no containers but an empty collection
        /// when containers hold no certificates, unlike GetCertificates.
        /// </summary>
        public X509Certificate2Collection GetCertificatesWithoutPrivateKey()
        {
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            var certs = new X509Certificate2Collection();

            var containers = GetKeyContainers();
            if (containers == null || containers.Count == 0) return null;

            IntPtr hProv = IntPtr.Zero;
            foreach (var contName in containers)
            {
                try
                {
                    var fullCName = GetFullContainerName(contName);
                    if (!AdvApi.CryptAcquireContext(ref hProv, fullCName, ProviderName, this._providerType, 0))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                    var exchCert = GetKeyContainerCertificate(ref hProv, (uint)KeySpec.AT_KEYEXCHANGE);
                    if(exchCert!=null )certs.Add(exchCert);
                    var sigCert = GetKeyContainerCertificate(ref hProv, (uint)KeySpec.AT_SIGNATURE);
                    // A signature certificate equal to the exchange one is not added twice.
                    if (sigCert != null && !sigCert.Equals(exchCert))
                        certs.Add(sigCert);
                }
                finally
                {
                    if (hProv != IntPtr.Zero)
                    {
                        if (!AdvApi.CryptReleaseContext(hProv, 0))
                        {
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        }
                        // Zeroing the handle lets the next container's acquire start fresh and
                        // stops a second release of the same handle.
                        hProv = IntPtr.Zero;
                    }
                }
            }
            return certs;
        }

        /// <summary>
        /// Imports the certificate's private key through SharedCrypto, then stores the certificate
        /// on the new container, first as a signature key and then as an exchange key.
        /// </summary>
        public int ImportCertificateWithPrivateKey(X509Certificate2 certWithPrivKey)
        {
            if (string.IsNullOrWhiteSpace(ReaderName))
            {
                ChooseReader();
            }
            // Second guard after ChooseReader, before the name is handed to SharedCrypto.
            if (string.IsNullOrWhiteSpace(ReaderName))
            {
                throw new DalneVoException("No SmartCardReaderSelected");
            }
            // On success ImportPrivKey yields, through containerName, the container the key went
            // into.
            if (!SharedCrypto.ImportPrivKey(certWithPrivKey, ProviderName, ReaderName, out string containerName))
            {
                throw new DalneVoException("Certificate priv key import failed!!!");
            }
            // Any exception from the signature import falls back to the exchange import, whose own
            // exceptions propagate to the caller.
            try
            {
                return ImportCert(containerName, certWithPrivKey.RawData, KeySpec.AT_SIGNATURE);
            }
            catch
            {
                return ImportCert(containerName, certWithPrivKey.RawData, KeySpec.AT_KEYEXCHANGE);
            }
        }
        #region Async methods

        /// <summary>
        /// Each async method runs its synchronous twin on the thread pool; exceptions surface when
        /// the task is awaited, and tasks on one instance share ReaderName.
        /// </summary>
        public Task<byte[]> ExportRequestAsync(string containerName, KeySpec keySpec)
        {
            return Task.Run(() => ExportRequest(containerName, keySpec));
        }

        public Task<IDictionary<string, int>> GetAllProvidersAsync()
        {
            return Task.Run(GetAllProviders);
        }

        public Task<byte[]> GetCardInfoQSCDAsync(bool encoded, string containerName, KeySpec keySpec)
        {
            return Task.Run(() => GetCardInfoQSCD(encoded, containerName, keySpec));
        }

        public Task<string> GetCardNumberAsync()
        {
            return Task.Run(GetCardNumber);
        }

        public Task<X509Certificate2Collection> GetCertificatesAsync()
        {
            return Task.Run(GetCertificates);

        }

        public Task<IList<string>> GetKeyContainersAsync()
        {
            return Task.Run(GetKeyContainers);
        }

        public Task<IList<X509Certificate2>> GetKeyContainersCertificatesAsync(string containerName)
        {
            return Task.Run(() => GetKeyContainersCertificates(containerName));
        }

        public Task<int> ImportCertAsync(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null)
        {
            return Task.Run(() => ImportCert(containerName, certDer, keySpec, issuerIcf));
        }

        public Task<bool> ImportRequestAsync(string request, string containerName, KeySpec keySpec)
        {
            return Task.Run(() => ImportRequest(request, containerName, keySpec));
        }

        public Task<bool> FindContainerAndImportCertAsync(byte[] certDer, byte[] issuerIcf = null)
        {
            return Task.Run(() => FindContainerAndImportCert(certDer, issuerIcf));
        }

        public Task<X509Certificate2Collection> GetCertificatesWithoutPrivateKeyAsync()
        {
            return Task.Run(GetCertificatesWithoutPrivateKey);
        }

        public Task<int> ImportCertificateWithPrivateKeyAsync(X509Certificate2 certWithPrivKey)
        {
            return Task.Run(() => ImportCertificateWithPrivateKey(certWithPrivKey));
        }
        public Task<X509Certificate2Collection> GetCardRootCertificatesAsync()
        {
            return Task.Run(GetCardRootCertificates);
        }
        #endregion

        #region helping methods
        /// <summary>
        /// Reports whether SecureStoreCSP can be opened with no container in verify mode; a failed
        /// acquire gives false, and release errors are ignored.
        /// </summary>
        internal static bool IsSecureStoreCsp()
        {
            IntPtr hProv = IntPtr.Zero;
            try
            {
                return AdvApi.CryptAcquireContext(ref hProv, null, _providerName, ProvRsaFull, CryptVerifyContext);
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    AdvApi.CryptReleaseContext(hProv, 0);
                }
            }
        }
        /// <summary>
        /// Lets the provider pick the reader, then stores the reader it reports in ReaderName;
        /// throws NoReaderFoundException when that name is empty.
        /// </summary>
        private void ChooseReader()
        {
            IntPtr hProv = IntPtr.Zero;

            try
            {
                // ReaderName is empty when this runs, so GetFullReaderName returns null and the
                // context opens with no reader named.
                bool success = AdvApi.CryptAcquireContext(ref hProv, GetFullReaderName(), ProviderName, ProvRsaFull, CryptVerifyContext);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                uint slen = 0;
                // A failed card-number query throws, so ReaderName is set only after that query
                // succeeds.
                if (AdvApi.CryptGetProvParam(hProv, PpCardNumber, null, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                var sb = new StringBuilder(((int)slen) + 1);
                if (AdvApi.CryptGetProvParam(hProv, PpCardNumber, sb, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                slen = 0;
                // The reader name comes from this provider parameter, read with the same two-call
                // pattern.
                if (AdvApi.CryptGetProvParam(hProv, PpSmartcardReader, null, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                sb = new StringBuilder(((int)slen) + 1);
                if (AdvApi.CryptGetProvParam(hProv, PpSmartcardReader, sb, ref slen, 0) == false)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                ReaderName = sb.ToString();
                if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
                {
                    throw new NoReaderFoundException("No reader is selected");
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    // Release failures are ignored here, so they cannot hide an exception thrown
                    // in the try block.
                    AdvApi.CryptReleaseContext(hProv, 0);
                }
            }
        }
        /// <summary>
        /// Maps a bare reader name to `\\.\name\`, e.g. "Reader 0" becomes `\\.\Reader 0\`; names
        /// that already contain `\\.\` come back unchanged, and an empty name gives null.
        /// </summary>
        private string GetFullReaderName()
        {
            if (string.IsNullOrEmpty(ReaderName) || string.IsNullOrWhiteSpace(ReaderName))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(ReaderName) && !ReaderName.Contains(@"\\.\"))
            {
                return @"\\.\" + ReaderName + @"\";
            }
            return ReaderName;
        }
        /// <summary>
        /// Prefixes the reader path, so "Cont1" on reader "Reader 0" becomes `\\.\Reader 0\Cont1`;
        /// names containing `\\.\` pass through. If ReaderName is empty, null plus the name yields
        /// just the name.
        /// </summary>
        private string GetFullContainerName(string containerName)
        {
            if (!string.IsNullOrEmpty(containerName) && !containerName.Contains(@"\\.\"))
            {
                return GetFullReaderName() + containerName;
            }
            return containerName;
        }

        /// <summary>
        /// Returns the certificate stored on the key of the given spec in an open context, null
        /// when the key (NteNoKey) or its certificate (NteNotFound) is absent; other errors throw.
        /// The context handle is not changed or released here.
        /// </summary>
        private X509Certificate2 GetKeyContainerCertificate(ref IntPtr hProv, uint keySpec)
        {
            X509Certificate2 cert = null;
            IntPtr hKey = IntPtr.Zero;

            try
            {
                int lastError;
                if (AdvApi.CryptGetUserKey(hProv, keySpec, ref hKey))
                {
                    uint cbData = 0;
                    // A successful sizing call means a certificate is stored; cbData then holds
                    // its length in bytes.
                    if (AdvApi.CryptGetKeyParam(hKey, KpCertificate, null, ref cbData, 0))
                    {
                        byte[] data = new byte[(int)cbData];

                        if (!AdvApi.CryptGetKeyParam(hKey, KpCertificate, data, ref cbData, 0))
                        {
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        }
                        // The stored bytes are parsed as a DER certificate.
                        cert = new X509Certificate2(data);
                    }
                    else
                    {
                        lastError = Marshal.GetLastWin32Error();
                        if (lastError != NteNotFound)
                        {
                            throw new System.ComponentModel.Win32Exception(lastError);
                        }
                    }
                }
                else
                {
                    lastError = Marshal.GetLastWin32Error();
                    if (lastError != NteNoKey)
                    {
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                }
            }
            finally
            {
                // The key handle is destroyed in finally, whether or not a certificate was found;
                // the caller still owns hProv.
                if (hKey != IntPtr.Zero)
                {
                    if (!AdvApi.CryptDestroyKey(hKey))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            }
            return cert;
        }
        #endregion
    }
}
