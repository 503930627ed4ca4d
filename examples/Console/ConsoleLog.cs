using System.Runtime.InteropServices;
using DORTELOR.NET.Interop;
using DORTELOR.NET.Logging.Interface;

namespace Security.Example;

/// <summary>
/// The host's part: a DORTELOR_LogInterface table whose functions write to the console. Levels
/// below the minimum are reported as off.
/// </summary>
internal sealed class ConsoleLog : DORTELOR_LogInterface
{
    private static nint _lastHandle = 1;

    public ConsoleLog(string minimumLevel = "Debug")
    {
        var min = Array.IndexOf(Levels, minimumLevel);
        if (min < 0) throw new ArgumentException($"Unknown level '{minimumLevel}', use one of {string.Join(", ", Levels)}");
        bool On(string level) => Array.IndexOf(Levels, level) >= min;

        CreateLogger = (IntPtr name, out IntPtr handle) =>
        {
            handle = ++_lastHandle;
            Console.WriteLine($"[logger {handle} created for {WideString.PtrToString(name)}]");
            return true;
        };
        DestroyLogger = handle => Console.WriteLine($"[logger {handle} destroyed]");
        IsDebug = _ => On("Debug");
        IsInfo = _ => On("Info");
        IsWarning = _ => On("Warning");
        IsError = _ => On("Error");
        IsFatal = _ => On("Fatal");
        Debug = (handle, message) => Write("Debug", handle, message);
        Info = (handle, message) => Write("Info", handle, message);
        Warning = (handle, message) => Write("Warning", handle, message);
        Error = (handle, message) => Write("Error", handle, message);
        Fatal = (handle, message) => Write("Fatal", handle, message);
    }

    public static readonly string[] Levels = { "Debug", "Info", "Warning", "Error", "Fatal" };

    private static void Write(string level, IntPtr handle, IntPtr message) =>
        Console.WriteLine($"[{level}] {Marshal.PtrToStringUni(message)}");

    public CreateLoggerFn CreateLogger { get; }
    public DestroyLoggerFn DestroyLogger { get; }
    public IsFatalFn IsFatal { get; }
    public IsErrorFn IsError { get; }
    public IsWarningFn IsWarning { get; }
    public IsInfoFn IsInfo { get; }
    public IsDebugFn IsDebug { get; }
    public FatalFn Fatal { get; }
    public ErrorFn Error { get; }
    public WarningFn Warning { get; }
    public InfoFn Info { get; }
    public DebugFn Debug { get; }
    public IntPtr Handle { get; } = 1;
}
