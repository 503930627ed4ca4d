/*
 * Tests the logging extension methods against a recording table. Each level must go through its
 * own function with handle 42. The text must carry a prefix of the calling class and method. A
 * level that is off must render nothing, and an exception must follow on the next lines. The
 * render tests call the message renderer directly to check positional filling, escaped braces, and
 * the errors for argument-count mismatches and bad format strings.
 */
using DORTELOR.NET.Logging.Extensions;
using DORTELOR.NET.Logging.Interface;
using Xunit;

namespace Security.Tests;

public class LoggingTests
{
    /// <summary>
    /// This is the class part of the expected prefix; the method part names whichever method made
    /// the extension call.
    /// </summary>
    private const string Caller = "Security.Tests.LoggingTests";

    private static void LogAt(RecordingLog log, string level, string template, params object[] args)
    {
        switch (level)
        {
            case "Debug": log.LogDebug(template, args); break;
            case "Info": log.LogInfo(template, args); break;
            case "Warning": log.LogWarning(template, args); break;
            case "Error": log.LogError(template, args); break;
            case "Fatal": log.LogFatal(template, args); break;
        }
    }

    [Theory]
    [InlineData("Debug")]
    [InlineData("Info")]
    [InlineData("Warning")]
    [InlineData("Error")]
    [InlineData("Fatal")]
    public void EachLevelWritesTheCallerAndRenderedTextThroughItsOwnFunction(string level)
    {
        var log = new RecordingLog();
        // "ann" and 3 fill {name} and {count} by position. The prefix names LogAt, not the test,
        // because the extension call is made there.
        LogAt(log, level, "user {name} has {count} jobs", "ann", 3);
        var entry = Assert.Single(log.Entries);
        Assert.Equal((level, (IntPtr)42, $"{Caller}.{nameof(LogAt)}: user ann has 3 jobs"), entry);
    }

    [Fact]
    public void ALevelThatIsOffWritesAndRendersNothing()
    {
        var log = new RecordingLog();
        // Removing "Info" from Enabled turns that level off for this log only.
        log.Enabled.Remove("Info");
        // The argument count does not match: rendering would throw, so nothing was rendered.
        log.LogInfo("{a} {b}", 1);
        // The overload that takes an exception is gated the same way and leaves no entry either.
        log.LogInfo(new IOException("disk full"), "{a}");
        Assert.Empty(log.Entries);
    }

    [Fact]
    public void AnExceptionFollowsTheTextOnItsOwnLineWithTypeMessageAndStackTrace()
    {
        var log = new RecordingLog();
        Exception thrown;
        // The exception is thrown and caught here so its stack trace names this method, which the
        // third line must contain.
        try { throw new IOException("disk full"); } catch (Exception e) { thrown = e; }
        log.LogError(thrown, "upload of {file} failed", "a.txt");
        var lines = Assert.Single(log.Entries).Message.Split(Environment.NewLine);
        Assert.Equal($"{Caller}.{nameof(AnExceptionFollowsTheTextOnItsOwnLineWithTypeMessageAndStackTrace)}: upload of a.txt failed", lines[0]);
        // The second line is the exception type's full name, a space, and its message.
        Assert.Equal("System.IO.IOException disk full", lines[1]);
        Assert.Contains(nameof(AnExceptionFollowsTheTextOnItsOwnLineWithTypeMessageAndStackTrace), lines[2]);
    }

    [Fact]
    public void RenderTakesArgumentsInOrderAndKeepsEscapedBraces()
    {
        // Placeholders are filled by position, not by name: {second} takes 1 and {first} takes 2.
        // Doubled braces come out single.
        Assert.Equal("C.M: {b} 1 then 2 {x}", DORTELOR_LogInterfaceExtensions.RenderMessageParams("C.M", "{{b}} {second} then {first} {{x}}", 1, 2));
    }

    [Theory]
    [InlineData("{a} and {a}", 1)]
    [InlineData("no placeholder", 1)]
    public void RenderRejectsACountMismatch(string template, int argCount)
    {
        Assert.Throws<DORTELORLogInterfaceMessageRendererException>(() =>
            DORTELOR_LogInterfaceExtensions.RenderMessageParams("C.M", template, Enumerable.Range(0, argCount).Cast<object>().ToArray()));
    }

    [Fact]
    public void RenderWrapsWhatStringFormatRejects()
    {
        // A lone closing brace is invalid for string.Format. Its FormatException must come out as
        // the inner exception of the renderer's own exception type.
        var e = Assert.Throws<DORTELORLogInterfaceMessageRendererException>(() =>
            DORTELOR_LogInterfaceExtensions.RenderMessageParams("C.M", "a } b"));
        Assert.IsType<FormatException>(e.InnerException);
    }
}
