using System.Runtime.InteropServices;

namespace DORTELOR.NET.Interop
{
    /// <summary>
    /// Length helpers for zero-terminated native strings.
    /// </summary>
    internal static class UnsafeUtils
    {
        /// <summary>
        /// Bytes of one wide character as WideString encodes it: 2 on Windows, 4 elsewhere.
        /// </summary>
        internal static readonly int WideCharSize = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? 2 : 4;

        /// <summary>
        /// Bytes before the terminating zero byte.
        /// </summary>
        internal static unsafe int __strlen(nint ptr)
        {
            var p = (byte*)ptr;
            var length = 0;
            while (p[length] != 0)
            {
                length++;
            }
            return length;
        }

        /// <summary>
        /// Wide characters of WideCharSize bytes before the terminating zero one, as wcslen counts.
        /// </summary>
        internal static unsafe int __wcslen(nint ptr)
        {
            var p = (byte*)ptr;
            var length = 0;
            while (!IsZeroChar(p + length * WideCharSize))
            {
                length++;
            }
            return length;
        }

        private static unsafe bool IsZeroChar(byte* p)
        {
            for (int i = 0; i < WideCharSize; i++)
            {
                if (p[i] != 0) return false;
            }
            return true;
        }
    }
}
