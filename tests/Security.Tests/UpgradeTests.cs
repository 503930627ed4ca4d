using System.Text.RegularExpressions;
using Xunit;
using ZalreTo;
using ZalreTo.Core;

namespace Security.Tests;

/// <summary>
/// These share the native client's process-wide state, so they run in one collection.
/// </summary>
[Collection("native upgrade client")]
public class UpgradeTests
{
    private static UpgradeManager Manager(string url, RecordingLog log = null) =>
        new(typeof(UpgradeTests).Assembly, url, log ?? new RecordingLog());

    [Fact]
    public async Task ANewerVersionOnTheServerIsAnnouncedWithItsNumber()
    {
        using var server = new UpgradeServer("2.0.0.0");
        var manager = Manager(server.CheckUrl);
        var raised = 0;
        manager.UpgradeChanged += () => raised++;
        await manager.CheckUpdate();
        Assert.True(manager.IsUpgradeAvailable);
        Assert.Equal(1, raised);
        Assert.Equal("2.0.0.0", manager.NewVersionNumber);
        Assert.Contains("?app=Security.Tests&distro=DEFAULT&version=1.0.0.0", server.Queries);
    }

    [Fact]
    public async Task TheSameVersionIsNoUpgradeAndNothingIsInstalled()
    {
        using var server = new UpgradeServer("1.0.0.0");
        var manager = Manager(server.CheckUrl);
        manager.UpgradeChanged += () => Assert.Fail("no upgrade was announced");
        await manager.CheckUpdate();
        Assert.False(manager.IsUpgradeAvailable);
        Assert.Equal(UpdateResults.NoUpdateAvailable, await manager.MakeUpdate());
    }

    [Fact]
    public async Task MakeUpdateSavesTheInstallerAndRunsIt()
    {
        using var server = new UpgradeServer("1.2.0.0");
        var manager = Manager(server.CheckUrl);
        await manager.CheckUpdate();
        Assert.Equal(UpdateResults.Ok, await manager.MakeUpdate());
        var log = manager.TryGetUpgradeWrapperLog();
        Assert.Contains("CheckUpdates: server has 1.2.0.0, update needed", log);
        var msi = Regex.Match(log, "msiexec /i \"([^\"]+)\" /qn").Groups[1].Value;
        Assert.EndsWith("Security.Tests.msi", msi);
        Assert.Equal(UpgradeServer.Msi, File.ReadAllBytes(msi));
    }

    [Fact]
    public async Task AServerThatIsDownFailsTheCheck()
    {
        var manager = Manager($"http://127.0.0.1:{UpgradeServer.FreePort()}/cgi-bin/upgradeapp.cgi");
        var e = await Assert.ThrowsAsync<ZalreToException>(manager.CheckUpdate);
        Assert.Equal(ZalreToErrorCodes.CheckUpdateAvailableFailed, e.ErrorCode);
        Assert.Contains("result 8021", e.Message);
    }

    [Fact]
    public void AnEmptyServerAddressIsABadConfiguration()
    {
        var e = Assert.Throws<ZalreToException>(() => Manager(""));
        Assert.Equal(ZalreToErrorCodes.DortelorUpgradeLoadConfig, e.ErrorCode);
    }

    [Fact]
    public async Task TheClientRefusesToDownloadBeforeACheckAndToInstallBeforeADownload()
    {
        var config = new Config("app", "DEFAULT", "http://127.0.0.1:9/", "agent", "/", "/", Path.GetTempPath(), "app.log", "app", "",
            new ZalreTo.Core.Version(1, 0, 0, 0), Language.en, false);
        using var upgrade = new DORTELORUpgrade(new RecordingLog(), config);
        await Assert.ThrowsAsync<DortelorUpgradeCoreNetException>(upgrade.DownloadUpdateAsync);
        Assert.Throws<DortelorUpgradeCoreNetException>(() =>
            upgrade.RunExternalInstallerUsingIM(new InstallerParams(DORTELORUpgrEnvironment.Prod, "/none.msi", "/i", "", 1)));
        Assert.Matches(@"^DORTELORUpgrade\.NET: v[\d.]+, dortelor_upgrade_klient stand-in", upgrade.GetVersion());
    }

    [Fact]
    public void AppVersionsParseCompareAndPrint()
    {
        var v = new AppVersion("1.2.10.4");
        Assert.Equal("1.2.10.4", v.ToString());
        Assert.True(v == new AppVersion(1, 2, 10, 4));
        Assert.True(new AppVersion("1.2.9.9") < v);
        Assert.True(new AppVersion("1.3.0.0") > v);
        Assert.False(v < new AppVersion("1.2.10.4"));
    }
}
