namespace ZalreTo.Core;

/// <summary>
/// Copies the managed Config into the struct marshalled to the native loader.
/// </summary>
internal static class ConfigToConfigStructMapper
{
	public static void Map(Config config, ref ConfigSt configSt)
	{
		configSt.ClientApp = config.ClientApp;
		configSt.DistroId = config.DistroId;
		configSt.Address = config.Address;
		configSt.AgentName = config.AgentName;
		configSt.ProgramPath = config.ProgramPath;
		configSt.DllPath = config.DllPath;
		configSt.DownloadPath = config.DownloadPath;
		configSt.LogFilename = config.LogFilename;
		configSt.ExecuteFilename = config.ExecuteFilename;
		configSt.RelaxNGPath = config.RelaxNGPath;
		configSt.Version = config.Version;
		// Language crosses as its int value and RunAsAdmin as 1 or 0, since these struct fields
		// are integers on the native side.
		configSt.Language = (int)config.Language;
		configSt.RunAsAdmin = config.RunAsAdmin ? 1 : 0;
	}
}
