/*
 * Extension methods that log through the native delegates of DORTELOR_LogInterface, always passing
 * the interface's own Handle. Each LogX method first asks the matching IsX delegate whether the
 * level is enabled and returns early if it is not. Otherwise it builds a line prefixed with the
 * calling method's type and name and formats the template arguments. It then pins the resulting
 * string and hands a pointer to its characters to the matching output delegate. Overloads taking
 * an Exception also append the exception's type, message and stack trace. Template errors surface
 * as DORTELORLogInterfaceMessageRendererException.
 */
#nullable enable
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DORTELOR.NET.Logging.Interface;

namespace DORTELOR.NET.Logging.Extensions
{
    public static class DORTELOR_LogInterfaceExtensions
    {
        /// <summary>
        /// Each IsXEnabled wrapper only forwards Handle to the native check and caches nothing, so
        /// every log call asks the native side again.
        /// </summary>
        public static bool IsDebugEnabled(this DORTELOR_LogInterface logInterface)
        {
            return logInterface.IsDebug(logInterface.Handle);
        }

        public static bool IsFatalEnabled(this DORTELOR_LogInterface logInterface)
        {
            return logInterface.IsFatal(logInterface.Handle);
        }

        public static bool IsErrorEnabled(this DORTELOR_LogInterface logInterface)
        {
            return logInterface.IsError(logInterface.Handle);
        }

        public static bool IsInfoEnabled(this DORTELOR_LogInterface logInterface)
        {
            return logInterface.IsInfo(logInterface.Handle);
        }

        public static bool IsWarningEnabled(this DORTELOR_LogInterface logInterface)
        {
            return logInterface.IsWarning(logInterface.Handle);
        }

        public static unsafe void LogDebug(this DORTELOR_LogInterface logger, string message, params object[] args)
        {
            // Checking the level first skips the stack walk in GetCaller and all formatting when
            // debug output is off; every LogX method follows this pattern.
            if (!logger.IsDebugEnabled()) return;

            // fixed pins the rendered string and yields a pointer to its UTF-16 characters. The
            // pin ends with the block, so the native Debug call must not keep the pointer after it
            // returns.
            fixed (char* stringPointer = RenderMessageParams(GetCaller(), message, args))
            {
                logger.Debug(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogInfo(this DORTELOR_LogInterface logger, string message, params object[] args)
        {
            if (!logger.IsInfoEnabled()) return;

            fixed (char* stringPointer = RenderMessageParams(GetCaller(), message, args))
            {
                logger.Info(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogWarning(this DORTELOR_LogInterface logger, string message, params object[] args)
        {
            if (!logger.IsWarningEnabled()) return;

            fixed (char* stringPointer = RenderMessageParams(GetCaller(), message, args))
            {
                logger.Warning(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogError(this DORTELOR_LogInterface logger, string message, params object[] args)
        {
            if (!logger.IsErrorEnabled()) return;

            fixed (char* stringPointer = RenderMessageParams(GetCaller(), message, args))
            {
                logger.Error(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogFatal(this DORTELOR_LogInterface logger, string message, params object[] args)
        {
            if (!logger.IsFatalEnabled()) return;

            fixed (char* stringPointer = RenderMessageParams(GetCaller(), message, args))
            {
                logger.Fatal(logger.Handle, (IntPtr)stringPointer);
            }
        }

        /// <summary>
        /// Exception overloads differ only in rendering through RenderMessageWithException, and the
        /// level check still comes before any work on ex.
        /// </summary>
        public static unsafe void LogDebug(this DORTELOR_LogInterface logger, Exception ex, string message, params object[] args)
        {
            if (!logger.IsDebugEnabled()) return;

            fixed (char* stringPointer = RenderMessageWithException(GetCaller(), ex, message, args))
            {
                logger.Debug(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogInfo(this DORTELOR_LogInterface logger, Exception ex, string message, params object[] args)
        {
            if (!logger.IsInfoEnabled()) return;

            fixed (char* stringPointer = RenderMessageWithException(GetCaller(), ex, message, args))
            {
                logger.Info(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogWarning(this DORTELOR_LogInterface logger, Exception ex, string message, params object[] args)
        {
            if (!logger.IsWarningEnabled()) return;

            fixed (char* stringPointer = RenderMessageWithException(GetCaller(), ex, message, args))
            {
                logger.Warning(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogError(this DORTELOR_LogInterface logger, Exception ex, string message, params object[] args)
        {
            if (!logger.IsErrorEnabled()) return;

            fixed (char* stringPointer = RenderMessageWithException(GetCaller(), ex, message, args))
            {
                logger.Error(logger.Handle, (IntPtr)stringPointer);
            }
        }

        public static unsafe void LogFatal(this DORTELOR_LogInterface logger, Exception ex, string message, params object[] args)
        {
            if (!logger.IsFatalEnabled()) return;

            fixed (char* stringPointer = RenderMessageWithException(GetCaller(), ex, message, args))
            {
                logger.Fatal(logger.Handle, (IntPtr)stringPointer);
            }
        }

        /// <summary>
        /// Must be called directly from a LogX method. Skipping two frames drops GetCaller and the
        /// LogX method, so frame 0 is the user's method, giving for example "MyApp.Worker.Run".
        /// Another helper in between would report the wrong method.
        /// </summary>
        private static string GetCaller()
        {
            var currentMethod = new System.Diagnostics.StackTrace(skipFrames: 2).GetFrame(0).GetMethod();
            var methodName = currentMethod.Name;

            return currentMethod.ReflectedType.FullName + "." + methodName;
        }

        /// <summary>
        /// Produces for example "MyApp.Worker.Run: save failed", then "System.IO.IOException disk
        /// full" and then the stack trace, each on its own line. An exception that was never thrown
        /// has a null StackTrace, which appends nothing.
        /// </summary>
        private static string RenderMessageWithException(string caller, Exception ex, string message, params object[] args)
        {
            var messageFormatBuilder = new StringBuilder();
            // The exception text starts on the line after the rendered message.
            messageFormatBuilder.Append(RenderMessageParams(caller, message, args));
            messageFormatBuilder.AppendLine();

            messageFormatBuilder.Append(ex.GetType().FullName);
            messageFormatBuilder.Append(' ');
            messageFormatBuilder.Append(ex.Message);
            messageFormatBuilder.AppendLine();
            messageFormatBuilder.Append(ex.StackTrace);

            return messageFormatBuilder.ToString();
        }

        /// <summary>
        /// Returns a formatted message string, prefixed with <paramref name="caller"/>,
        /// after replacing the parameters in <paramref name="message"/>.
        /// </summary>
        /// <param name="caller">Name of the calling method.</param>
        /// <param name="message">Message-Template with parameters, e.g. "My Message {0} with {1} parameters."</param>
        /// <param name="args">Message parameters.</param>
        public static string RenderMessageParams(string caller, string message, params object[] args)
        {
            // Starting at -1 lets the increment in the loop number the first placeholder {0}.
            int index = -1;
            int lastMatchPosition = 0;

            // Matches are renumbered in order of appearance, so names are ignored and arguments
            // bind by position. For example, "User {name} at {time}" with ("bob", t) becomes
            // "caller: User {0} at {1}".
            var matches = _regex.Matches(message);

            // The count is per occurrence, not per distinct name: "{0} and {0}" needs two
            // arguments, and with one argument this throws before anything is built.
            if (args.Length != matches.Count) throw new DORTELORLogInterfaceMessageRendererException("The number of parameters in 'message' does not match the number of provided arguments!");

            var messageFormat = new StringBuilder();

            messageFormat.Append(caller);
            messageFormat.Append(':');
            messageFormat.Append(' ');

            foreach (var match in matches.Cast<Match>())
            {
                // append string before match
                messageFormat.Append(message, lastMatchPosition, match.Index - lastMatchPosition);

                // append parameter + index
                index += 1;
                // The whole match is replaced, so "{x:N2}" becomes plain "{0}" and its format
                // specifier is dropped.
                messageFormat.Append('{');
                messageFormat.Append(index);
                messageFormat.Append('}');

                // remember last position
                lastMatchPosition = (match.Index + match.Length);
            }

            // append remaining string after last match
            messageFormat.Append(message, lastMatchPosition, message.Length - lastMatchPosition);

            try
            {
                // Doubled braces such as "{{x}}" are not matched and string.Format turns them into
                // "{x}". A lone "}" in the text is not matched either; it makes string.Format
                // throw, and that is rethrown below with the original as inner exception.
                return string.Format(messageFormat.ToString(), args);
            }
            catch (Exception e)
            {
                throw new DORTELORLogInterfaceMessageRendererException(e.Message, e);
            }
        }

        /// <summary>
        /// Matches a single '{' that is not part of "{{", lazily up to the first '}' not followed
        /// by another '}'. It is compiled once and shared by all calls.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"(?<!{)\{(?!{).*?\}(?!})", RegexOptions.Compiled);
    }
}
