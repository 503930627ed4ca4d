/*
 * Delegate shape for a cdecl native call that takes a name pointer, returns bool and outputs a
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace DORTELOR.NET.Logging.Interface
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool CreateLoggerFn(IntPtr name, out IntPtr handle);
}
