/*
 * Public entry point for application upgrades. It creates an UpgradeService from the assembly,
 * server URL, optional logger and distribution ID. CheckUpdate stores whether an upgrade exists,
 * and MakeUpdate downloads and installs only when that stored flag is set, so callers run
 * CheckUpdate first. UpgradeChanged fires only when a check finds an upgrade.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using DORTELOR.NET.Logging.Interface;

namespace ZalreTo;

public class UpgradeManager
{
	/// <summary>
	/// Used as the distribution ID whenever a caller supplies none, and also as the UpgradeService
	/// default.
	/// </summary>
	public const string DISTRIB_DEFAULT = "DEFAULT";  // Fake constant, which indicates default distributive

	public const string UrlUpgrade_Dev = "http://dev.updates.example:5557/cgi-bin/upgradeapp.cgi";
	public const string UrlUpgrade_Test = "http://test.updates.example/cgi-bin/upgradeapp.cgi";
	public const string UrlUpgrade_Prod = "http://updates.example/cgi-bin/upgradeapp.cgi";

	private readonly Assembly _appAssembly;
	private readonly UpgradeService _upgradeService;

	private readonly DORTELOR_LogInterface _dortelorLogger;

	private UpgradeManager(string upgradeUrl, Assembly appAssembly, DORTELOR_LogInterface dortelorLogger, string distID)
	{
		_appAssembly = appAssembly;
		_dortelorLogger = dortelorLogger;
		_upgradeService = new UpgradeService(_appAssembly, upgradeUrl, dortelorLogger, distID);
	}

	/// <summary>
	/// This overload passes a null logger, which makes UpgradeService report failures to the
	/// Windows Application event log.
	/// </summary>
	public UpgradeManager(Assembly appAssembly, string upgradeUrl, string distID = DISTRIB_DEFAULT) : this(upgradeUrl, appAssembly, null, distID)
	{
	}

	public UpgradeManager(Assembly appAssembly, string upgradeUrl, DORTELOR_LogInterface dortelorLogger, string distID = DISTRIB_DEFAULT) : this(upgradeUrl, appAssembly, dortelorLogger, distID)
	{
	}

	public bool IsUpgradeAvailable { get; private set; }

	public string NewVersionNumber => _upgradeService?.NewVersion;

	public async Task CheckUpdate()
	{
		// UpgradeService throws ZalreToException on most failures; if it throws, this assignment
		// never runs and the flag keeps its previous value.
		IsUpgradeAvailable = await _upgradeService.IsUpgradeAvailable();
		if (IsUpgradeAvailable)
		{
			OnUpgradeChanged();
		}
	}

	public async Task<UpdateResults> MakeUpdate()
	{
		// When no check has found an upgrade, the result is NoUpdateAvailable and the service is
		// never contacted.
		var result = UpdateResults.NoUpdateAvailable;

		if (IsUpgradeAvailable)
		{
			result = await _upgradeService.DownloadAndInstall();
		}

		return result;
	}

	public string TryGetUpgradeWrapperLog()
	{
		return _upgradeService?.TryGetDortelorUpgradeLog();
	}

	public event UpgrateChangedEventHandler UpgradeChanged;

	protected void OnUpgradeChanged()
	{
		UpgradeChanged?.Invoke();
	}
}
