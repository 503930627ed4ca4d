using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DalneVo
{
    /// <summary>
    /// What ISCardCryptoFactory hands out: the card operations SecureStoreCrypto and
    /// MinidriverCrypto share, sync and async.
    /// </summary>
    public interface ISCardCrypto
    {
        /// <summary>
        /// The only settable member; every other member is an operation or a fixed value.
        /// </summary>
        string ReaderName { get; set; }
        string ProviderName { get; }

        string GetCardNumber();
        IDictionary<string, int> GetAllProviders();
        IList<string> GetKeyContainers();
        X509Certificate2Collection GetCertificates();
        X509Certificate2Collection GetCardRootCertificates();
        IList<X509Certificate2> GetKeyContainersCertificates(string containerName);
        bool ImportRequest(string request, string containerName, KeySpec keySpec);
        byte[] ExportRequest(string containerName, KeySpec keySpec);
        /// <summary>
        /// issuerIcf may be left out, defaulting to null; the int result is passed on to callers
        /// unchanged.
        /// </summary>
        int ImportCert(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null);
        byte[] GetCardInfoQSCD(bool encoded, string containerName, KeySpec keySpec);
        /// <summary>
        /// Unlike ImportCert, no container is given here; the method picks one itself.
        /// </summary>
        bool FindContainerAndImportCert(byte[] certDer, byte[] issuerIcf = null);
        X509Certificate2Collection GetCertificatesWithoutPrivateKey();
        int ImportCertificateWithPrivateKey(X509Certificate2 certWithPrivKey);

        /// <summary>
        /// Each Async member mirrors the sync member of the same name, with the same parameters,
        /// defaults and result type wrapped in a Task.
        /// </summary>
        Task<string> GetCardNumberAsync();
        Task<IDictionary<string, int>> GetAllProvidersAsync();
        Task<IList<string>> GetKeyContainersAsync();
        Task<X509Certificate2Collection> GetCertificatesAsync();
        Task<X509Certificate2Collection> GetCardRootCertificatesAsync();
        Task<IList<X509Certificate2>> GetKeyContainersCertificatesAsync(string containerName);
        Task<bool> ImportRequestAsync(string request, string containerName, KeySpec keySpec);
        Task<byte[]> ExportRequestAsync(string containerName, KeySpec keySpec);
        Task<int> ImportCertAsync(string containerName, byte[] certDer, KeySpec keySpec, byte[] issuerIcf = null);
        Task<byte[]> GetCardInfoQSCDAsync(bool encoded, string containerName, KeySpec keySpec);
        Task<bool> FindContainerAndImportCertAsync(byte[] certDer, byte[] issuerIcf = null);
        Task<X509Certificate2Collection> GetCertificatesWithoutPrivateKeyAsync();
        Task<int> ImportCertificateWithPrivateKeyAsync(X509Certificate2 certWithPrivKey);
    }
}
