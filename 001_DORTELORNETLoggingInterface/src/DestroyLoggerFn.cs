/*
 * Cdecl native call taking only a logger handle and returning nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace DORTELOR.NET.Logging.Interface
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DestroyLoggerFn(IntPtr handle);
}
