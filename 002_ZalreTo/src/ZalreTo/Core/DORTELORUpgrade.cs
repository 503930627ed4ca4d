/*
 * Wraps the native upgrade client library. The constructor wires native logging to the optional
 * logger, sets the log level, loads the configuration and initializes the library, and throws
 * DortelorUpgradeCoreNetException if a step fails. The public steps have to run in order:
 * CheckUpdateAvailableAsync sets _updateAvailable, DownloadUpdateAsync requires that flag and sets
 * _updateDownloaded, and RunExternalInstallerUsingIM requires the second flag. After each step the
 * native log buffer is read back through GetLog. Dispose releases the logger handle, closes the
 * library and ends native logging, only once.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using DORTELOR.NET.Logging.Extensions;
using DORTELOR.NET.Logging.Interface;
using DORTELOR.NET.Interop;
using ZalreTo.dortelor_upgrade_klient;

namespace ZalreTo.Core;

public readonly struct CheckUpdateResult
{
	public readonly DORTELORUpgradeResult Result;
	public readonly bool             NeedToUpdate;
	public readonly Version          NewVersion;
}

public class DORTELORUpgrade : IDisposable
{
	private readonly DORTELOR_LogInterface? _logger;
	/// <summary>
	/// Handle that the logger creates for the native library id. It stays 0 when there is no logger
	/// and is destroyed in Dispose.
	/// </summary>
	private readonly nint              _loggerHandleOfNativeLib;

	private readonly bool _isX64;

	/// <summary>
	/// Gate for DownloadUpdateAsync. It holds the result of the last successful check and is reset
	/// to false when a check fails.
	/// </summary>
	private bool _updateAvailable;
	/// <summary>
	/// Gate for RunExternalInstallerUsingIM. It is true only after a successful download.
	/// </summary>
	private bool _updateDownloaded;

	#region Constructors

	public DORTELORUpgrade(DORTELOR_LogInterface? logger, Config config)
	{
		_logger = logger;

		_isX64 = Environment.Is64BitProcess;

		// Without a logger the native level stays at Debug.
		var loglvl = (int)LogSeverity.Debug;
		if(_logger != null)
		{
			// The using declaration disposes the id string when the if block ends, after
			// CreateLogger has used it.
			using var nativeLibId = (WideString)"dortelor_upgrade_klient";
			_logger.CreateLogger(nativeLibId, out _loggerHandleOfNativeLib);

			if(!InitLogging(_loggerHandleOfNativeLib))
			{
				throw new DortelorUpgradeCoreNetException("Could not initialize native library logging");
			}

			// Picks the most verbose enabled level. For example, a logger with only errors enabled
			// gives Error, and one with none of the three enabled gives Off.
			loglvl = _logger.IsDebugEnabled()
						 ? (int)LogSeverity.Debug
						 : _logger.IsInfoEnabled()
							 ? (int)LogSeverity.Info
							 : _logger.IsErrorEnabled()
								 ? (int)LogSeverity.Error
								 : (int)LogSeverity.Off;
		}

		SetLogLevel(loglvl);

		// The configuration is loaded before InitLib runs, and each non-OK code is thrown with the
		// code attached.
		var loadConfigResult = LoadConfig(config);
		if(loadConfigResult != DORTELORUpgradeResult.OK)
		{
			throw new DortelorUpgradeCoreNetException($"The native library could not load the configuration, error code: {loadConfigResult}", loadConfigResult);
		}

		var initRes = InitLib();
		if(initRes != DORTELORUpgradeResult.OK)
		{
			throw new DortelorUpgradeCoreNetException($"Could not initialize native library, error code: {initRes}", initRes);
		}
	}

	#endregion

	#region Private methods

	private bool InitLogging(nint pfn)
	{
		var res = DORTELORUpgradeKlient.dortelor_upgrade_klient_InitializeLogging(pfn, true);
		// The native call signals success with 1.
		return res == 1;
	}

	private DORTELORUpgradeResult InitLib()
	{
		return DORTELORUpgradeKlient.ICAUPGR_Init(true);
	}

	private bool GetVersion(out string version)
	{
		nint intPtr = 0;
		// The native side allocates an ANSI string. It is copied to managed memory and then freed
		// through FreeString, and a null pointer yields an empty version.
		var  res    = DORTELORUpgradeKlient.dortelor_upgrade_klient_GetVersionString_C(ref intPtr);
		var  str    = Marshal.PtrToStringAnsi(intPtr);
		FreeString(intPtr);
		version = str ?? "";
		return res == 1;
	}

	private void FreeString(nint str)
	{
		DORTELORUpgradeKlient.dortelor_upgrade_klient_FreeString(str);
	}

	private DORTELORUpgradeResult LoadConfig(Config c)
	{
		var cs = new ConfigSt();
		// The mapper fills the marshalled struct, which is then passed to the native loader.
		ConfigToConfigStructMapper.Map(c, ref cs);

		return DORTELORUpgradeKlient.ICAUPGR_LoadConfiguration_C(cs);
	}

	/// <summary>
	/// Unsafe because the address of the local ver is handed to native code, which writes the
	/// server version there and sets the update flag.
	/// </summary>
	private unsafe DORTELORUpgradeResult CheckUpdateAvailable(out Version serverVersion, out bool needToUpdate)
	{
		Version ver = default;

		var needUpdate = false;
		var res        = DORTELORUpgradeKlient.ICAUPGR_CheckUpdates_C(&ver, ref needUpdate);

		// Zjisteni verze na serveru
		serverVersion = ver;
		needToUpdate  = needUpdate;


		return res;
	}

	private DORTELORUpgradeResult DownloadUpdate()
	{
		return DORTELORUpgradeKlient.ICAUPGR_DownloadUpdates_C();
	}

	private DORTELORUpgradeResult ImplRunExternalInstallerUsingIM(InstallerParams instParams)
	{
		return DORTELORUpgradeKlient.ICAUPGR_RunExternalInstallerUsingIM((int)instParams.Environment,
																	  instParams.Installer_file,
																	  instParams.MsiMethod,
																	  instParams.MsiParameters,
																	  instParams.MsiTimeout);
	}

	private DORTELORUpgradeResult Uninitialize()
	{
		return DORTELORUpgradeKlient.ICAUPGR_Close();
	}

	private DORTELORUpgradeResult UninitializeLogging()
	{
		return DORTELORUpgradeKlient.dortelor_upgrade_klient_UnInitializeLogging();
	}

	private void SetLogLevel(int lvl)
	{
		DORTELORUpgradeKlient.ICAUPGR_SetLogLevel(lvl);
	}

	#endregion

	#region IDisposable methods

	private bool _disposedValue;

	/// <summary>
	/// _disposedValue makes repeated calls no-ops. The logger handle is destroyed first, then the
	/// library is closed and logging is uninitialized; their result codes are ignored.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if(!_disposedValue)
		{
			if(_logger != null)
			{
				_logger.DestroyLogger(_loggerHandleOfNativeLib);
			}

			Uninitialize();
			UninitializeLogging();

			_disposedValue = true;
		}
	}

	~DORTELORUpgrade()
	{
		Dispose(false);
	}

	#endregion

	#region Public methods

	public string GetLog()
	{
		nint nativeLogBufPtr = 0;
		// The second argument is true only when a logger exists. The UTF-16 buffer is copied and
		// then freed natively, and the leading newline starts the log on its own line; a null
		// buffer gives just the newline.
		DORTELORUpgradeKlient.ICAUPGR_GetLog_C(ref nativeLogBufPtr, _logger != null);

		var stringLog = Marshal.PtrToStringUni(nativeLogBufPtr);
		DORTELORUpgradeKlient.ICAUPGR_FreeLogBuffer(nativeLogBufPtr);
		return "\n" + stringLog;
	}

	public string GetVersion()
	{
		var wrappedVersion = Assembly.GetExecutingAssembly()
									 .GetName()
									 .Version?.ToString(4);

		if(!GetVersion(out var version))
		{
			version = "Could not get dortelor_upgrade_klient VERSION!";
		}

		return $"DORTELORUpgrade.NET: v{wrappedVersion}, {version}";
	}

	public async Task<(bool updateAvailable, Version? version)> CheckUpdateAvailableAsync()
	{
		_logger
		   ?.LogInfo(nameof(CheckUpdateAvailableAsync) + "()");

		Version ver = default;
		var     needUpdate = false;

		// Async methods cannot have out parameters, so the synchronous check runs on the thread
		// pool and writes the captured locals ver and needUpdate.
		var res = await Task.Run(() => CheckUpdateAvailable(out ver, out needUpdate));

		if(res != DORTELORUpgradeResult.OK)
		{
			_updateAvailable = false;
			_logger
			   ?.LogError(nameof(CheckUpdateAvailableAsync) + "() - FAILED with result '{}'", res);
			_logger
			   ?.LogError(GetLog());


			throw new DortelorUpgradeCoreNetException($"Could not check if update is available, function ended with result '{res}'!", res);
		}

		_logger
		   ?.LogInfo(GetLog());

		// Set even when false, so a later check that finds no update blocks downloading again.
		_updateAvailable = needUpdate;
		_logger
		   ?.LogDebug(nameof(CheckUpdateAvailableAsync) +
					  "() ended with result '{}', version on the server should be Version(major: {}, minor: {}, build: {}, revision: {})",
					  res,
					  ver.major,
					  ver.minor,
					  ver.build,
					  ver.revision);

		_logger
		   ?.LogInfo(nameof(CheckUpdateAvailableAsync) + "() - OK");

		// A version still equal to its default is reported as null.
		return (needUpdate, !ver.Equals(default(Version))
								? ver
								: null);
	}

	public async Task<DORTELORUpgradeResult> DownloadUpdateAsync()
	{
		_logger
		   ?.LogInfo(nameof(DownloadUpdateAsync) + "()");

		// Throws unless the last check reported an available update.
		if(!_updateAvailable)
		{
			_logger
			   ?.LogError(nameof(DownloadUpdateAsync) +
						  "() - FAILED, cannot download update if update is not available");
			throw new DortelorUpgradeCoreNetException(
												 $"No indication that update is available! Check if update is available before downloading it by calling method '{nameof(CheckUpdateAvailableAsync)}'!");
		}

		var res = await Task.Run(DownloadUpdate);
		if(res != DORTELORUpgradeResult.OK)
		{
			// Clearing the flag keeps RunExternalInstallerUsingIM refusing to run after a failed
			// download.
			_updateDownloaded = false;
			_logger
			   ?.LogError(nameof(DownloadUpdateAsync) + "() - FAILED with error code '{}'", res);
			_logger
			   ?.LogError(GetLog());
			throw new DortelorUpgradeCoreNetException($"Could not download update, error code '{res}'", res);
		}
		else
		{
			_logger
			   ?.LogInfo(GetLog());
			_updateDownloaded = true;

			_logger
			   ?.LogDebug(nameof(DownloadUpdateAsync) + " ended with result '{}'", res);
			_logger
			   ?.LogInfo(nameof(DownloadUpdateAsync) + "() - OK");
		}

		return res;
	}

	public DORTELORUpgradeResult RunExternalInstallerUsingIM(InstallerParams installerParams)
	{
		_logger
		   ?.LogInfo(nameof(RunExternalInstallerUsingIM) + $"({nameof(InstallerParams)} {nameof(installerParams)})");

		_logger
		   ?.LogDebug("installerParams:\nEnvironment: {}\nInstaller_file: {}\nMsiMethod: {}\nMsiParameters: {}\nMsiTimeout: {}",
					  installerParams.Environment,
					  installerParams.Installer_file,
					  installerParams.MsiMethod,
					  installerParams.MsiParameters,
					  installerParams.MsiTimeout);

		// Throws unless a download has succeeded.
		if(!_updateDownloaded)
		{
			_logger
			   ?.LogError(nameof(RunExternalInstallerUsingIM) +
						  $"({nameof(InstallerParams)} {nameof(installerParams)}) - FAILED, cannot do update if update is not downloaded");
			throw new DortelorUpgradeCoreNetException(
												 $"No indication that update is downloaded! Download update before updating by calling method '{nameof(DownloadUpdateAsync)}'!");
		}

		var res = ImplRunExternalInstallerUsingIM(installerParams);

		_logger
		   ?.LogDebug("RunExternalInstallerUsingIM ended with result '{}'", res);

		// OK and TERMINATE_APP both count as finished. Other codes are returned to the caller
		// rather than thrown, unlike in the check and download steps.
		var procIsDone = res is DORTELORUpgradeResult.OK or DORTELORUpgradeResult.TERMINATE_APP;
		if(procIsDone)
		{
			_logger
			   ?.LogInfo(nameof(RunExternalInstallerUsingIM) +
						 $"({nameof(InstallerParams)} {nameof(installerParams)}) - OK");
			_logger
			   ?.LogInfo(GetLog());
		}
		else
		{
			_logger
			   ?.LogInfo(nameof(RunExternalInstallerUsingIM) +
						 $"({nameof(InstallerParams)} {nameof(installerParams)}) - FAILED with eror code '{{}}'", res);
			_logger
			   ?.LogError(GetLog());
		}

		return res;
	}

	#endregion


	public void Dispose()
	{
		Dispose(true);
		// Suppressing finalization keeps the finalizer from repeating the native cleanup.
		GC.SuppressFinalize(this);
	}
}
