// Stand-in for the error types of PInvoke.Windows.Core and PInvoke.NCrypt: only what DalneVo uses.
namespace PInvoke
{
    public enum Win32ErrorCode
    {
        ERROR_SUCCESS = 0,
        ERROR_NOT_FOUND = 1168
    }

    /// <summary>
    /// NCrypt status codes the stand-in answers with.
    /// </summary>
    public enum SECURITY_STATUS
    {
        ERROR_SUCCESS = 0,
        NTE_BAD_KEY = unchecked((int)0x80090003),
        NTE_NO_KEY = unchecked((int)0x8009000D),
        NTE_EXISTS = unchecked((int)0x8009000F),
        NTE_NOT_FOUND = unchecked((int)0x80090011),
        NTE_BAD_KEYSET = unchecked((int)0x80090016),
        NTE_INVALID_PARAMETER = unchecked((int)0x80090027),
        NTE_NOT_SUPPORTED = unchecked((int)0x80090029),
        NTE_NO_MORE_ITEMS = unchecked((int)0x8009002A),
        NTE_PROV_DLL_NOT_FOUND = unchecked((int)0x8009001E),
        SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009),
        SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C)
    }

    public class Win32Exception : System.ComponentModel.Win32Exception
    {
        public Win32Exception(int error) : base(error) { }
    }

    /// <summary>
    /// An NCrypt call that did not succeed; NativeErrorCode holds its status.
    /// </summary>
    public class SecurityStatusException : Win32Exception
    {
        public SecurityStatusException(SECURITY_STATUS status) : base((int)status) { }
    }
}
