/*
 * Cdecl native call taking a logger handle and a UTF-16 error message pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace DORTELOR.NET.Logging.Interface
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorFn(IntPtr handle, IntPtr message);
}
