/*
 * Declares the same two native entry points, against the same DLL name, as the x64 class. A reader
 * name and pointer go in and a uint status comes back, and a second call takes a pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace DalneVo.Minidriver
{
    class DortelorSsMinidriverx86
    {
        const String DllName = "DORTELORSecureStoreMinidriver.dll";
        /// <summary>
        /// The LPStr attribute overrides CharSet.Unicode here, so the reader name is marshalled as
        /// ANSI.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "DORTELORSecureStoreMinidriver_GetCardContext")]
        internal extern static uint DORTELORSecureStoreMinidriver_GetCardContext([MarshalAs(UnmanagedType.LPStr)]String readerName, IntPtr cardData);
		/// <summary>
		/// The export name is matched literally and the call returns nothing.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "DORTELORSecureStoreMinidriver_DestoryContext")]
		internal extern static void DORTELORSecureStoreMinidriver_DestoryContext(IntPtr cardData);
	}
}
