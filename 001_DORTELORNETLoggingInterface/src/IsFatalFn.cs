/*
 * Cdecl native check that reports whether fatal output is enabled for a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace DORTELOR.NET.Logging.Interface
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool IsFatalFn(IntPtr handle);
}
