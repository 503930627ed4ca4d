/*
 * Native-facing layout of the client configuration: ClientApp, DistroId, Address and RelaxNGPath
 * are marshalled as ANSI char pointers, the name and path fields as wide-character pointers, and
 * Language and RunAsAdmin as plain ints.
 */
using System.Runtime.InteropServices;

namespace ZalreTo.Core;

/// <summary>
/// Structs default to sequential layout, so the field order here is the memory layout the native
/// side reads; reordering or inserting fields shifts every later field.
/// </summary>
internal struct ConfigSt
{
	[MarshalAs(UnmanagedType.LPStr)]
	public string? ClientApp;

	[MarshalAs(UnmanagedType.LPStr)]
	public string? DistroId;

	[MarshalAs(UnmanagedType.LPStr)]
	public string? Address;

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? AgentName; //wchar_t*

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? ProgramPath; //wchar_t*

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? DllPath; //wchar_t*

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? DownloadPath; //wchar_t*

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? LogFilename; //wchar_t*

	[MarshalAs(UnmanagedType.LPWStr)]
	public string? ExecuteFilename; //wchar_t*

	[MarshalAs(UnmanagedType.LPStr)]
	public string? RelaxNGPath;

	public Version Version;

	public int Language;
	public int RunAsAdmin;
}
