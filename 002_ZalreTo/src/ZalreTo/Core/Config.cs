/*
 * Immutable settings for the native upgrade client, with each constructor argument stored
 * unchanged in the matching get-only property. DORTELORUpgrade receives it in its constructor and
 * converts it to ConfigSt for the native configuration load.
 */
namespace ZalreTo.Core;

public readonly struct Config
{
	/// <summary>
	/// Performs no validation, so null or empty strings are kept as given and any problem only
	/// shows up when the native library loads the configuration.
	/// </summary>
	public Config(
		string clientApp,
		string distroId,
		string address,
		string agentName,
		string programPath,
		string dllPath,
		string downloadPath,
		string logFilename,
		string executeFilename,
		string relaxNgPath,
		Version version,
		Language language,
		bool runAsAdmin)
	{
		ClientApp = clientApp;
		DistroId = distroId;
		Address = address;
		AgentName = agentName;
		ProgramPath = programPath;
		DllPath = dllPath;
		DownloadPath = downloadPath;
		LogFilename = logFilename;
		ExecuteFilename = executeFilename;
		RelaxNGPath = relaxNgPath;
		Version = version;
		Language = language;
		RunAsAdmin = runAsAdmin;
	}

	public string Address { get; }

	public string ClientApp { get; }

	public string DllPath { get; }

	public string DownloadPath { get; }

	public string DistroId { get; }

	// jmeno nasi komponenty
	public string AgentName { get; }

	public string ExecuteFilename { get; }

	public Language Language { get; }

	public string LogFilename { get; }

	public string ProgramPath { get; }

	// Cesta k validovacimu souboru (schema?) kvuli downloadu a validovani ziskanych dat
	public string RelaxNGPath { get; }

	public bool RunAsAdmin { get; }

	//verze tohoto clienta
	public Version Version { get; }
}
