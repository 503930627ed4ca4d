/*
 * Cdecl native check that reports whether debug output is enabled for a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace DORTELOR.NET.Logging.Interface
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool IsDebugFn(IntPtr handle);
}
