/*
 * Immutable installer settings that RunExternalInstallerUsingIM logs and forwards field by field
 * to the native installer call, with Environment cast to int.
 */
namespace ZalreTo.Core;

public class InstallerParams
{
	public InstallerParams(DORTELORUpgrEnvironment environment, string installer_file, string msiMethod, string msiParameters, int msiTimeout)
	{
		Environment = environment;
		Installer_file = installer_file;
		MsiMethod = msiMethod;
		MsiParameters = msiParameters;
		MsiTimeout = msiTimeout;
	}

	public DORTELORUpgrEnvironment Environment { get; }
	public string             Installer_file { get; }
	public string             MsiMethod { get; }
	public string             MsiParameters { get; }
	public int                MsiTimeout { get; }
}
