namespace PlatformInvokeGenerator
{
	/// <summary>
	/// Platform enum for native platform invokes
	/// </summary>
	internal enum ImportPlatform
	{
		/// <summary>
		/// Windows 32 bits
		/// </summary>
		Win32,

		/// <summary>
		/// Windows 64 bits
		/// </summary>
		Win64,

		/// <summary>
		/// Linux 64 bits
		/// </summary>
		Linux64,

		/// <summary>
		/// Mac/OS
		/// </summary>
		Osx
	}
}
