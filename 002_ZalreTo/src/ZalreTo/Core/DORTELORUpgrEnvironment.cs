/*
 * Installer target environment. RunExternalInstallerUsingIM sends its numeric value to native code
 * as an int.
 */
namespace ZalreTo.Core;

public enum DORTELORUpgrEnvironment
{
	Prod = 0,
	Test = 1,
	Dev = 2
}
