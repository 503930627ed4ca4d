using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DalneVo.SecureStoreCsp
{
    /// <summary>
    /// The advapi32.dll CryptoAPI calls SecureStoreCrypto makes, ANSI, with the last error kept.
    /// </summary>
    internal static class AdvApi
    {
        private const string DllName = "advapi32.dll";

        /// <summary>
        /// SetLastError keeps the Win32 error, so Marshal.GetLastWin32Error must be read right
        /// after a false return, before another P/Invoke overwrites it.
        /// </summary>
        [DllImport(DllName, SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "CryptAcquireContextA")]
        internal static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// pdwDataLen goes in as the buffer size and comes back as the bytes written or needed; the
        /// StringBuilder's capacity must be at least that size.
        /// </summary>
        [DllImport(DllName, SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref IntPtr phUserKey);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptSetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport(DllName, SetLastError = true)]
        internal static extern bool CryptDestroyKey(IntPtr hKey);

        /// <summary>
        /// pcbProvName counts bytes, one per character in ANSI. A null StringBuilder asks only for
        /// the size needed.
        /// </summary>
        [DllImport(DllName, SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "CryptEnumProvidersA")]
        internal static extern bool CryptEnumProviders(int dwIndex, IntPtr pdwReserved, int dwFlags, ref int pdwProvType, StringBuilder pszProvName, ref int pcbProvName);
    }
}
