/*
 * Supplies a logging function table that writes to the console. Each logger request gets a new
 * numeric handle, and every level check answers yes. Each level's write function prints the level
 * name and the message, read from unmanaged memory as a zero-terminated UTF-16 string. All
 * delegates are set once in the constructor on get-only properties, so the table is fixed once it
 * is built.
 */
using System.Runtime.InteropServices;
using DORTELOR.NET.Interop;
using DORTELOR.NET.Logging.Interface;

namespace Security.Example;

/// <summary>
/// The host's part: a DORTELOR_LogInterface table whose functions write to the console, with
/// every level on.
/// </summary>
internal sealed class ConsoleLog : DORTELOR_LogInterface
{
    /// <summary>
    /// This field is static, so handles keep counting across every ConsoleLog instance. It is
    /// pre-incremented from 1, so the first logger created gets handle 2, the next gets 3, and so
    /// on.
    /// </summary>
    private static nint _lastHandle = 1;

    public ConsoleLog()
    {
        // The name arrives as a pointer and is read back with WideString.PtrToString. The function
        // assigns the handle and reports true on every call.
        CreateLogger = (IntPtr name, out IntPtr handle) =>
        {
            handle = ++_lastHandle;
            Console.WriteLine($"[logger {handle} created for {WideString.PtrToString(name)}]");
            return true;
        };
        DestroyLogger = handle => Console.WriteLine($"[logger {handle} destroyed]");
        // Each level check ignores its handle argument and returns true, so no level is filtered
        // at this end.
        IsDebug = _ => true;
        IsInfo = _ => true;
        IsWarning = _ => true;
        IsError = _ => true;
        IsFatal = _ => true;
        // The write functions ignore the logger handle; decoding the message pointer is left to
        // Write.
        Debug = (handle, message) => Write("Debug", message);
        Info = (handle, message) => Write("Info", message);
        Warning = (handle, message) => Write("Warning", message);
        Error = (handle, message) => Write("Error", message);
        Fatal = (handle, message) => Write("Fatal", message);
    }

    private static void Write(string level, IntPtr message) =>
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
    /// <summary>
    /// This table handle is fixed at 1, which is never one of the values CreateLogger hands out,
    /// since those start at 2.
    /// </summary>
    public IntPtr Handle { get; } = 1;
}
