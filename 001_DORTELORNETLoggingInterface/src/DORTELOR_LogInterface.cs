/*
 * Contract a native logging backend fills: logger creation and destruction, per-level checks, and
 * output delegates that the extensions invoke with Handle.
 */
using System;

namespace DORTELOR.NET.Logging.Interface
{
    public interface DORTELOR_LogInterface
    {
        CreateLoggerFn CreateLogger { get; }
        DestroyLoggerFn DestroyLogger { get; }
        IsFatalFn IsFatal { get; }
        IsErrorFn IsError { get; }
        IsWarningFn IsWarning { get; }
        IsInfoFn IsInfo { get; }
        IsDebugFn IsDebug { get; }
        FatalFn Fatal { get; }
        ErrorFn Error { get; }
        WarningFn Warning { get; }
        InfoFn Info { get; }
        DebugFn Debug { get; }

        IntPtr Handle { get; }
    }
}
