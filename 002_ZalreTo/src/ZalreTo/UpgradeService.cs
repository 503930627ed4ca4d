/*
 * Runs the upgrade workflow through a DORTELORUpgrade wrapper. The constructor builds the wrapper
 * Config from the assembly's file version info and its directories. IsUpgradeAvailable asks the
 * wrapper whether an update exists and fetches the version metadata. DownloadAndInstall downloads
 * the files, reads the versions.xml URL the wrapper leaves in the download folder, saves the MSI
 * to _msiPath and runs the installer. versionXml, downloadPath and _msiPath are state shared
 * between these steps, and failures go through UpdateFailed, which always ends by throwing a
 * ZalreToException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using DORTELOR.NET.Logging.Interface;
using ZalreTo.Core;
using ZalreTo.Utils;
using Version = ZalreTo.Core.Version;

namespace ZalreTo;

internal class UpgradeService
{
	private const int ICAUPGR_OK = (0);
	private const int ICAUPGR_ERR_BASE = (8000);
	private const int ICAUPGR_TERMINATE_APP = 7999;     // spec. akce - pokud updater vrati tento kod, cili od ukonceni aplikace!
	private const int ICAUPGR_ERR_RUN_UPDATE_PROCCESS_FAILED = 8033;    // Error code returned by upgrade wrapper when it could not start dortelor_update_klient process
	
	/// <summary>
	/// Passed to InstallerParams as the installer timeout in seconds.
	/// </summary>
	private const int timeout_sec = 42;
	private VersionXml versionXml;
	private string downloadPath;
	private string _msiPath;
	private DORTELORUpgrade _upgradeWrapper;
	private bool writeEventLog;

	public UpgradeService(Assembly appAssembly, string upgradeServerUrl, DORTELOR_LogInterface dortelorLogInterface, string distroId = UpgradeManager.DISTRIB_DEFAULT)
	{
		// A null logger switches UpdateFailed to writing to the Windows Application event log.
		writeEventLog = dortelorLogInterface == null;
		InitUpgradeWrapper(appAssembly, upgradeServerUrl, dortelorLogInterface, distroId);
	}

	public string NewVersion => versionXml?.NewVersion;

	private void InitUpgradeWrapper(Assembly appAssembly, string upgradeServerUrl, DORTELOR_LogInterface dortelorLogInterface, string distroId = UpgradeManager.DISTRIB_DEFAULT)
	{
		// The assembly file's version info supplies the product name and the four-part version
		// reported to the wrapper.
		var productVersion = FileVersionInfo.GetVersionInfo(appAssembly.Location);

		string url = upgradeServerUrl;
		var appPath = DirectoryUtils.GetAssemblyDirectory(appAssembly);
		string distro = "DORTELOR_UPGRADE";
		string appName = productVersion.ProductName ?? Path.GetFileName(productVersion.FileName);
		string distId = distroId;
		string patchId = appPath;

		// setup download-path and ensure that it exists
		string downloadPath = DirectoryUtils.GetAppWorkingDirectory(appAssembly) + @"UpdateDownload\";
		_ = Directory.CreateDirectory(downloadPath);
		this.downloadPath = downloadPath;

		// Fixed location where the MSI is saved, inside the update subfolder of the download
		// folder.
		_msiPath = downloadPath + @"update\" + productVersion.ProductName + ".msi";

		string logFile = productVersion.ProductName + ".log";

		string modulesDir = appPath;

		string schemaPath = appPath + @"dortelor_upgrade_klient\RelaxNG";

		var language = Language.cz;

		string configXml = DirectoryUtils.GetExecutePath(appAssembly);

		var version = new Version((uint)productVersion.FileMajorPart, (uint)productVersion.FileMinorPart, (uint)productVersion.FileBuildPart, (uint)productVersion.FilePrivatePart);

		var config = new Config(appName, distId, url, distro, patchId, modulesDir, this.downloadPath, logFile, configXml, schemaPath, version, language, false);

		try
		{
			_upgradeWrapper = new DORTELORUpgrade(dortelorLogInterface, config);
		}
		catch (DortelorUpgradeCoreNetException ex)
		{
			// Maps wrapper failures: a bad log level becomes SetLogLevel, a missing or bad config
			// becomes LoadConfig, and anything else becomes Init. Construction failures therefore
			// reach callers as ZalreToException.
			ZalreToErrorCodes errorCode = ex.ErrorCode switch
			{
				DORTELORUpgradeResult.ERR_BAD_LOG_LEVEL => ZalreToErrorCodes.DortelorUpgradeSetLogLevel,
				DORTELORUpgradeResult.ERR_NO_CONFIG => ZalreToErrorCodes.DortelorUpgradeLoadConfig,
				DORTELORUpgradeResult.ERR_BAD_CONFIG => ZalreToErrorCodes.DortelorUpgradeLoadConfig,
				_ => ZalreToErrorCodes.DortelorUpgradeInit,
			};
			throw new ZalreToException(errorCode, ex.Message);
		}
	}

	public async Task<bool> IsUpgradeAvailable()
	{
		try
		{
			// Removes any MSI left by an earlier run before checking again.
			if (File.Exists(_msiPath))
			{
				File.Delete(_msiPath);
			}

			// Without a wrapper the check resolves to (false, null) and the method returns false.
			var (isUpdateAvailable, newProgramVersion) = await (_upgradeWrapper?.CheckUpdateAvailableAsync() ?? Task.FromResult((false, (Version?)null)));

			if (isUpdateAvailable)
			{
				try
				{
					// A wrapper failure goes to UpdateFailed, which throws, so the version-file
					// steps below run only after a successful download.
					await (_upgradeWrapper?.DownloadUpdateAsync() ?? Task.CompletedTask);
				}
				catch (DortelorUpgradeCoreNetException ex)
				{
					UpdateFailed(ZalreToErrorCodes.DownloadUpgradeFilesFailed, ex.Message);
				}

				// The wrapper's download leaves this file; its trimmed text is the URL of
				// versions.xml.
				string url_file = downloadPath + @"update\" + "._DORTELOR_UPGRADE_url";

				if (!File.Exists(url_file))
				{
					UpdateFailed(ZalreToErrorCodes.FileWithVersionUrlNotFound, $"2. Get URL of versions.xml - File not exist: {url_file}.");
					return false;
				}

				string upgrade_url = File.ReadAllText(url_file).Trim();

				versionXml = new VersionXml(upgrade_url);

				try
				{
					await versionXml.DownloadXmlAndParse();
				}
#pragma warning disable CA1031
				catch (Exception ex)
				{
					UpdateFailed(ZalreToErrorCodes.DownloadVersionXmlFileFailed, ex.Message);
				}
#pragma warning restore CA1031
			}

			return isUpdateAvailable;
		}
		catch (DortelorUpgradeCoreNetException ex)
		{
			UpdateFailed(ZalreToErrorCodes.CheckUpdateAvailableFailed, ex.Message);
			return false;
		}
	}

	public async Task<UpdateResults> DownloadAndInstall()
	{
		// DownloadAsync returns false only when there is no wrapper, because its other failure
		// paths throw; that case maps to NoUpdateAvailable.
		return (await DownloadAsync()) ? InstallMSI() : UpdateResults.NoUpdateAvailable;
	}

	/// <summary>
	/// Downloads the files again, reads the versions.xml URL, parses the XML and saves the MSI to
	/// _msiPath. Any failure in the XML or MSI steps is rethrown as a ZalreToException with the
	/// original exception as the inner one.
	/// </summary>
	private async Task<bool> DownloadAsync()
	{
		if (_upgradeWrapper == null)
		{
			return false;
		}

		DORTELORUpgradeResult result = await _upgradeWrapper.DownloadUpdateAsync();

		if (result != DORTELORUpgradeResult.OK)
		{
			UpdateFailed(ZalreToErrorCodes.DownloadUpgradeFilesFailed, $"1. Download files - HRes: {result}.");
			return false;
		}

		string filename = downloadPath + @"update\" + "._DORTELOR_UPGRADE_url";

		if (!File.Exists(filename))
		{
			UpdateFailed(ZalreToErrorCodes.FileWithVersionUrlNotFound, "2. Get URL of versions.xml - File not exist: " + filename + ".");
			return false;
		}

		string url = File.ReadAllText(filename).Trim();

		versionXml = new VersionXml(url);

		try
		{
			await versionXml.DownloadXmlAndParse();
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			throw new ZalreToException(ZalreToErrorCodes.DownloadVersionXmlFileFailed, $"3. Download versions.xml - FAILED.", ex);
		}
#pragma warning restore CA1031

		try
		{
			string msiFile = _msiPath;

			if (string.IsNullOrEmpty(msiFile))
			{
				// An empty path throws an Undefined ZalreToException. That exception, and the
				// not-saved one below, are caught and rewrapped, so callers see only
				// DownloadUpdateMsiFileFailed.
				throw new ZalreToException();
			}

			bool saved = await versionXml.DownloadMsiAsync(msiFile);
			if (!saved)
			{
				throw new ZalreToException(ZalreToErrorCodes.MsiFileDownloadedButNotSaved, "MSI update file was not saved on storage");
			}
		}
#pragma warning disable CA1031
		catch (Exception ex)
		{
			throw new ZalreToException(ZalreToErrorCodes.DownloadUpdateMsiFileFailed, $"4. Download MSI to file - FAILED.", ex);
		}
#pragma warning restore CA1031

		return true;
	}

	/// <summary>
	/// Replaces the case-sensitive %LocalAppData% token with the local application data folder.
	/// When the result is a /l*vx "path" log switch, it also creates the log folder. For example,
	/// /l*vx "%LocalAppData%\App\Logs\i.log" creates the App\Logs folder. Null or empty input
	/// returns "".
	/// </summary>
	private string TransformMsiParamPath(string msiParams)
	{
		if (string.IsNullOrEmpty(msiParams))
		{
			return "";
		}

		string transformed = msiParams;
		string localAppDataConstant = "%LocalAppData%";
		string localAppDataPath = DirectoryUtils.GetAppDataLocal();
		if (msiParams.Contains(localAppDataConstant))
		{
			transformed = msiParams.Replace(localAppDataConstant, localAppDataPath);

			// the MSI logging directory may be missing -> create folder
			try
			{
				string loggingDir = DirectoryUtils.GetMsiLoggingDirectory(transformed);
				if (!string.IsNullOrWhiteSpace(loggingDir) && !Directory.Exists(loggingDir))
				{
					_ = Directory.CreateDirectory(loggingDir);
				}
			}
			catch (Exception)
			{
				// no catch - just safety - in case that GetMsiLoggingDirectory fails
			}
		}
		return transformed;
	}

	private UpdateResults InstallMSI()
	{
		// Needs a parsed versionXml; MsiFilePath below is set only after DownloadMsiAsync has
		// written the file.
		if (versionXml?.MsiParameters == null)
		{
			throw new ZalreToException(ZalreToErrorCodes.DownloadVersionXmlFileFailed, "VersionXml is not parsed!");
		}
		var msiParams = TransformMsiParamPath(versionXml.MsiParameters);

		var installerParams = new InstallerParams(DORTELORUpgrEnvironment.Prod,
																							versionXml.MsiFilePath ?? throw new ZalreToException(ZalreToErrorCodes.Undefined, "MsiFilePath is null in versionXml!"),
																							versionXml.MsiMethod ?? throw new ZalreToException(ZalreToErrorCodes.Undefined, "MsiMethod is null in versionXml!"),
																							msiParams,
																							timeout_sec);

		// With no wrapper the result is null, which is neither TERMINATE_APP nor OK, so the method
		// returns Failed.
		DORTELORUpgradeResult? installResult = _upgradeWrapper?.RunExternalInstallerUsingIM(installerParams);

		if (installResult == DORTELORUpgradeResult.TERMINATE_APP)
		{
			return UpdateResults.AppShutdownNeeded;
		}

		if (installResult != DORTELORUpgradeResult.OK)
		{
			return UpdateResults.Failed;
		}

		return UpdateResults.Ok;
	}

	/// <summary>
	/// Writes the wrapper log to the Application event log, using errorCode as the event ID and
	/// ICAUPGR_ERR_BASE as the category, then throws; the method never returns normally.
	/// </summary>
	private void UpdateFailed(ZalreToErrorCodes errorCode, string msg)
	{
		if (writeEventLog)
		{
			using var eventLog = new EventLog("Application");
			eventLog.Source = "Application";
			eventLog.WriteEntry(_upgradeWrapper?.GetLog() ?? "COULD NOT GET LOG", EventLogEntryType.Error, (int)errorCode, ICAUPGR_ERR_BASE);
		}
		ThrowOnUpdateFailed(errorCode, msg);
	}

	/// <summary>
	/// Always throws. The message includes the wrapper log when that log is non-blank after
	/// trimming newlines and spaces; otherwise the exception carries only the code. If reading the
	/// log throws, that error becomes the inner exception.
	/// </summary>
	private void ThrowOnUpdateFailed(ZalreToErrorCodes errorCode, string msg)
	{
#pragma warning disable CA1031
		string log;
		try
		{
			log = _upgradeWrapper?.GetLog();
		}
		catch (Exception ex)
		{
			throw new ZalreToException(errorCode, $"Message: {msg} {Environment.NewLine}Could not get more information from upgrade wrapper log (Exception occured while getting log)", ex);
		}
#pragma warning restore CA1031

		if (!string.IsNullOrEmpty(log?.Trim('\n', ' ')))
		{
			throw new ZalreToException(errorCode, $"Message: {msg} {Environment.NewLine}dortelor_update_klient log: {Environment.NewLine}{Environment.NewLine}--- BEGIN dortelor_update_klient log ---{Environment.NewLine}{log}--- END dortelor_update_klient log ---{Environment.NewLine}");
		}
		throw new ZalreToException(errorCode);
	}

	/// <summary>
	/// Returns null both when there is no wrapper and when reading the log throws.
	/// </summary>
	public string TryGetDortelorUpgradeLog()
	{
		try
		{
			return _upgradeWrapper?.GetLog();
		}
		catch (Exception)
		{
			return null;
		}
	}
}
