namespace ZalreTo.Core;

/// <summary>
/// Exception thrown by <see cref="DORTELORUpgrade"/> class methods
/// </summary>
public class DortelorUpgradeCoreNetException : Exception
{
	/// <summary>
	/// The error of the function call
	/// </summary>
	public DORTELORUpgradeResult? ErrorCode { get; }

	public DortelorUpgradeCoreNetException()
	{
	}

	/// <summary>
	/// ErrorCode is set only by this constructor. The other constructors leave it null.
	/// </summary>
	public DortelorUpgradeCoreNetException(string message, DORTELORUpgradeResult errorCode) : base(message)
	{
		ErrorCode = errorCode;
	}

	public DortelorUpgradeCoreNetException(string message)
		: base(message)
	{
	}

	public DortelorUpgradeCoreNetException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
