namespace ZalreTo.Core;

/// <summary>
/// Log levels of the native library, passed to it as ints.
/// </summary>
public enum LogSeverity
{
	Debug = 0,
	Info = 1,
	Error = 2,
	Off = 3
}
