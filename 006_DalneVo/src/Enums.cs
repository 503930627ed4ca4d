namespace DalneVo
{
    /// <summary>
    /// CryptoAPI provider types, cast to uint for CryptAcquireContext.
    /// </summary>
    public enum ProviderType : uint
    {
        PROV_RSA_FULL = 1,
        PROV_RSA_SIG = 2,
        PROV_DSS = 3,
        PROV_FORTEZZA = 4,
        PROV_MS_EXCHANGE = 5,
        PROV_SSL = 6,
        PROV_RSA_SCHANNEL = 12,
        PROV_DSS_DH = 13,
        PROV_DH_SCHANNEL = 18,
        PROV_RSA_AES = 24
    }

    /// <summary>
    /// Key pair of a container: NONE stands for the container itself.
    /// </summary>
    public enum KeySpec : uint
    {
        NONE = 0,
        AT_KEYEXCHANGE = 1,
        AT_SIGNATURE = 2
    }

    /// <summary>
    /// Key type the card signs with by default; sent to the card as one byte.
    /// </summary>
    public enum DefaultSignatureKeyType : byte
    {
        Rsa = 0,
        Ecc = 1
    }

    /// <summary>
    /// Card versions told apart by the key-origin proof.
    /// </summary>
    public enum CardVersion
    {
        St30,
        St35,
        St37
    }
}
