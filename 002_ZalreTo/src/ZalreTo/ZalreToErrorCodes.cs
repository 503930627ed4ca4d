namespace ZalreTo;

/// <summary>
/// Public error codes of the library <see cref="ZalreTo"/>
/// </summary>
public enum ZalreToErrorCodes
{
	/// <summary>
	/// These are numbered 0 to 11, while DORTELORUpgradeResult uses -1, 0, 7999 and 8001 upward. A
	/// raw integer only has meaning once you know which enum it came from.
	/// </summary>
	Ok = 0,

	/// <summary>
	/// Error occurs when native <see cref="Core.DORTELORUpgrade.SetLogLevel"/> method fails.
	/// </summary>
	DortelorUpgradeSetLogLevel = 1,

	/// <summary>
	/// Error occurs when native <see cref="Core.DORTELORUpgrade.LoadConfig"/> method fails with error code not equal to <see cref="Core.DORTELORUpgradeResult.ERR_NO_CONFIG"/>.
	/// </summary>
	DortelorUpgradeLoadConfig = 2,

	/// <summary>
	/// Error occurs when native <see cref="Core.DORTELORUpgrade.InitLib"/> method fails.
	/// </summary>
	DortelorUpgradeInit = 3,

	/// <summary>
	/// Error occurs when CheckUpdatesAvailable fails.
	/// </summary>
	CheckUpdateAvailableFailed = 4,

	/// <summary>
	/// Error occurs when DownloadUpgradeFiles fails.
	/// </summary>
	DownloadUpgradeFilesFailed = 5,

	/// <summary>
	/// Error occurs when zipped file with version.xml file on the PUSH server was not found.
	/// </summary>
	FileWithVersionUrlNotFound = 6,

	/// <summary>
	/// Error occurs when version.xml file cannot be downloaded.
	/// </summary>
	DownloadVersionXmlFileFailed = 7,

	/// <summary>
	/// Error occurs when new .msi file cannot be downloaded.
	/// </summary>
	DownloadUpdateMsiFileFailed = 8,

	/// <summary>
	/// Error occurs when the downloaded MSI file cannot be saved to the temporary directory.
	/// </summary>
	MsiFileDownloadedButNotSaved = 9,

	/// <summary>
	/// Error occurs when running msi installer with suitable parameters failed.
	/// </summary>
	MsiInstallFailed = 10,

	/// <summary>
	/// Undefined holds the highest number, so new codes placed before it would change its value.
	/// </summary>
	Undefined = 11
}
