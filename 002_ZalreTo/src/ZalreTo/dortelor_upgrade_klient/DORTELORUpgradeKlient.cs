using System.Runtime.InteropServices;
using ZalreTo.Core;
using Version = ZalreTo.Core.Version;

namespace ZalreTo.dortelor_upgrade_klient;

/// <summary>
/// P/Invoke declarations of the native update client, one for each call DORTELORUpgrade makes.
/// Wide strings are UTF-16, the version string is ANSI, and bools are 4-byte BOOLs.
/// </summary>
internal static unsafe class DORTELORUpgradeKlient
{
	private const string DllName = "dortelor_upgrade_klient";

	/// <summary>
	/// Every import is Cdecl to match the native exports; a mismatched convention leaves the caller
	/// and callee disagreeing about who pops the arguments on x86.
	/// </summary>
	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int dortelor_upgrade_klient_InitializeLogging(nint loggerHandle, bool enable);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult dortelor_upgrade_klient_UnInitializeLogging();

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int dortelor_upgrade_klient_GetVersionString_C(ref nint version);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void dortelor_upgrade_klient_FreeString(nint str);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_SetLogLevel(int level);

	/// <summary>
	/// ConfigSt is passed by value, so the native side gets a copy and nothing it writes into the
	/// struct comes back.
	/// </summary>
	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_LoadConfiguration_C(ConfigSt config);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_Init(bool init);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_Close();

	/// <summary>
	/// serverVersion is a raw pointer, so the Version it points at must stay pinned or on the stack
	/// for the whole call.
	/// </summary>
	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_CheckUpdates_C(Version* serverVersion, ref bool needUpdate);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_DownloadUpdates_C();

	/// <summary>
	/// CharSet.Unicode hands the three strings over as UTF-16 pointers that hold only for the
	/// duration of the call.
	/// </summary>
	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
	internal static extern DORTELORUpgradeResult ICAUPGR_RunExternalInstallerUsingIM(int environment, string installerFile, string msiMethod, string msiParameters, int msiTimeout);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern DORTELORUpgradeResult ICAUPGR_GetLog_C(ref nint logBuffer, bool forLogger);

	[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void ICAUPGR_FreeLogBuffer(nint logBuffer);
}
