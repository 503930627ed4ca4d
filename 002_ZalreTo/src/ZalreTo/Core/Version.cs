namespace ZalreTo.Core;

/// <summary>
/// The native version struct: four uints in this order, blittable, so its address can be handed
/// to the native check and it can be embedded in ConfigSt.
/// </summary>
public struct Version
{
	public uint major;
	public uint minor;
	public uint build;
	public uint revision;

	public Version(uint major, uint minor, uint build, uint revision)
	{
		this.major = major;
		this.minor = minor;
		this.build = build;
		this.revision = revision;
	}
}
