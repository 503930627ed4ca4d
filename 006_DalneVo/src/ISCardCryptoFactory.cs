using DalneVo.Exceptions;
using DalneVo.Minidriver;
using DalneVo.SecureStoreCsp;
using System;

namespace DalneVo
{
    /// <summary>
    /// Factory for get instance of right implementation of ISCardCrypto.
    /// </summary>
    public class ISCardCryptoFactory
    {
        /// <summary>
        /// Dynamically instantiate in correct implementation of ISCardCrypto.
        /// Right implementation is choosen based on installed SCard drvier version and present drivers.
        /// ProviderType isrequired parameter when installed driver is SecureStoreCsp.
        /// </summary>
        /// <param name="providerType">Provider type parameter wehen installed driver is SecureStoreCsp.</param>
        /// <param name="readerName">Optional scard reader name, first card if no reader name specified.</param>
        /// <returns>Instance of desired implementation of ISCardCrypto</returns>
        public static ISCardCrypto GetInstance(ProviderType? providerType, string readerName = null)
        {
            ISCardCrypto instance = null;
            // SecureStoreCsp is checked first, so when both drivers are present it wins and
            // providerType becomes required.
            if (SecureStoreCrypto.IsSecureStoreCsp())
            {
                // A missing providerType is rejected only on this path; the minidriver path never
                // reads it.
                if (!providerType.HasValue)
                    throw new ArgumentNullException(nameof(providerType), "Founded provider is SecureStoreCsp... providerType is required");
                instance = new SecureStoreCrypto(providerType.Value, readerName);
            }
            else if (MinidriverCrypto.IsMinidriver())
            {
                instance = new MinidriverCrypto(readerName);
            }
            else
            {
                // With neither driver present there is no fallback, so callers get
                // NoProviderFoundException.
                throw new NoProviderFoundException("No supported provider found when creating instance of ISCardCrypto");
            }
            return instance;
        }
    }
}
