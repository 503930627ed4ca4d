/*
 * Runs one console command against a library area, chosen by the first argument. The commands log
 * through the console table, round-trip text through UTF-8 and wide unmanaged buffers, check and
 * install an update from a server, or pass the remaining arguments to CardCommands.Run. The
 * argument counts are checked in the switch guards. Anything that matches no guard, including an
 * unknown log level, prints the usage text and returns 2.
 */
using System.Text;
using DORTELOR.NET.Interop;
using DORTELOR.NET.Logging.Extensions;
using Security.Example;
using ZalreTo;

// One command per part; each starts a library job and prints what comes back.
return args.FirstOrDefault() switch
{
    "log" when args.Length >= 3 => Log(args[1], args[2], args.Skip(3).ToArray()),
    "strings" when args.Length == 2 => Strings(args[1]),
    "upgrade" when args.Length == 2 => await Upgrade(args[1]),
    "card" when args.Length >= 2 => CardCommands.Run(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    // CardCommands.Usage is appended, so the card commands' lines follow the three listed here.
    Console.Error.WriteLine("""
        usage:
          log <Debug|Info|Warning|Error|Fatal> <template> [args...]   log through the host table
          strings <text>                                              UTF-8 and wide buffers of text
          upgrade <server url>                                        check, download and install an update
        """ + CardCommands.Usage);
    // Exit code 2 marks a usage error, while the commands that run return 0.
    return 2;
}

static int Log(string level, string template, string[] values)
{
    var logger = new ConsoleLog();
    // The strings are boxed to object to match the log extensions' argument array; they fill the
    // template's placeholders by position.
    var args = values.Cast<object>().ToArray();
    switch (level)
    {
        case "Debug": logger.LogDebug(template, args); break;
        case "Info": logger.LogInfo(template, args); break;
        case "Warning": logger.LogWarning(template, args); break;
        case "Error": logger.LogError(template, args); break;
        case "Fatal": logger.LogFatal(template, args); break;
        // An unrecognized level writes nothing and returns the usage exit code instead of 0.
        default: return Usage();
    }
    return 0;
}

static int Strings(string text)
{
    // UnmanagedLength counts the terminator, so "abc" gives 4 bytes. Each buffer is disposed as
    // soon as it has been read back.
    using (var utf8 = new UTF8String(text))
    {
        Console.WriteLine($"UTF-8: {utf8.UnmanagedLength} bytes, read back \"{UTF8String.PtrToString(utf8)}\"");
    }
    // Wide length depends on the platform. For example, "abc" is (3 + 1) × 2 = 8 bytes on Windows
    // and (3 + 1) × 4 = 16 elsewhere.
    using (var wide = new WideString(text))
    {
        Console.WriteLine($"wide:  {wide.UnmanagedLength} bytes, read back \"{WideString.PtrToString(wide)}\"");
    }
    return 0;
}

static async Task<int> Upgrade(string serverUrl)
{
    var manager = new UpgradeManager(typeof(ConsoleLog).Assembly, serverUrl, new ConsoleLog());
    // The handler is subscribed before CheckUpdate, so it can print if the check raises the event.
    manager.UpgradeChanged += () => Console.WriteLine("UpgradeChanged: a newer version is on the server");
    await manager.CheckUpdate();
    Console.WriteLine($"IsUpgradeAvailable: {manager.IsUpgradeAvailable}, NewVersionNumber: {manager.NewVersionNumber}");
    // MakeUpdate runs whatever IsUpgradeAvailable reported, and its result is printed as returned.
    Console.WriteLine($"MakeUpdate: {await manager.MakeUpdate()}");
    Console.WriteLine($"native client log:{manager.TryGetUpgradeWrapperLog()}");
    // The command returns 0 whatever the check and update produced.
    return 0;
}
