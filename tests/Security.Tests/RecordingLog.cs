using System.Runtime.InteropServices;
using DORTELOR.NET.Logging.Interface;

namespace Security.Tests;

/// <summary>
/// A host log table that records every entry with the level function and handle it came through.
/// </summary>
public sealed class RecordingLog : DORTELOR_LogInterface
{
    public readonly List<(string Level, IntPtr Handle, string Message)> Entries = new();
    public readonly HashSet<string> Enabled = new() { "Debug", "Info", "Warning", "Error", "Fatal" };
    public int CreatedLoggers;

    public RecordingLog()
    {
        CreateLogger = (IntPtr name, out IntPtr handle) => { handle = 100 + ++CreatedLoggers; return true; };
        DestroyLogger = _ => { };
        IsDebug = _ => Enabled.Contains("Debug");
        IsInfo = _ => Enabled.Contains("Info");
        IsWarning = _ => Enabled.Contains("Warning");
        IsError = _ => Enabled.Contains("Error");
        IsFatal = _ => Enabled.Contains("Fatal");
        Debug = (h, m) => Add("Debug", h, m);
        Info = (h, m) => Add("Info", h, m);
        Warning = (h, m) => Add("Warning", h, m);
        Error = (h, m) => Add("Error", h, m);
        Fatal = (h, m) => Add("Fatal", h, m);
    }

    private void Add(string level, IntPtr handle, IntPtr message)
    {
        lock (Entries) Entries.Add((level, handle, Marshal.PtrToStringUni(message)));
    }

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
    public IntPtr Handle { get; } = 42;
}
