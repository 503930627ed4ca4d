namespace ZalreTo;

/// <summary>
/// Result of the <see cref="ZalreTo"/> methods
/// </summary>
public enum UpdateResults
{
	/// <summary>
	/// Successfully updated client
	/// </summary>
	Ok = 0,

	/// <summary>
	/// Successfully updated client and coresponding apps need to shut down
	/// </summary>
	AppShutdownNeeded = 1,

	/// <summary>
	/// Could not update client
	/// </summary>
	Failed = 2,

	/// <summary>
	/// Could not download new external installer
	/// </summary>
	DownloadFailed = 3,

	/// <summary>
	/// Server has same version as client and thus client does not need to be updated
	/// </summary>
	NoUpdateAvailable = 4
}
