using System.IO;
using BriroTix.Licensing;
using BriroTix.Managers.ActivationManagers;
using LicenseServer;
using TrialLicensing;
using TrialTiming;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// Licence and trial state lives in statics (Settings, Cache.Values, BriroTixAccountHelper), so
/// this class joins the "Settings" collection and keeps settings.json and cache.json in a temp
/// folder. Only paths that never run ShellApplication can be tested here: its static timers need a
/// dispatcher, which these machines can't create.
/// </summary>
[Collection("Settings")]
public class LicensingTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "BriroTixLicensingTests_" + Guid.NewGuid().ToString("N"));

    public LicensingTests()
    {
        Directory.CreateDirectory(folder);
        Settings.FolderPath = folder;
        Settings.ReadOnlyMode = false;
        Settings.Save(new Settings());
        BriroTixAccountHelper.IsActivated = false;
        BriroTixAccountHelper.IsLicenseKeyStored = false;
        Cache.Values.Activation.IsTrialMode = false;
        Cache.Values.TrialActivation.CachedTrialStartDate = null;
        Cache.Values.TrialActivation.MinutesAllowed = 0;
        Cache.Values.TrialActivation.TrialTimerExpireTime = null;
        Cache.Values.TrialActivation.TrialTimerExpireDay = null;
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task LoadWithNoLicenceLeavesItInactiveAndOffersTheTrial()
    {
        var manager = new DesktopActivationManager();

        var result = await manager.LoadSettingsAsync();

        Assert.True(result.IsSuccessful(), result.GetErrorMessage());
        Assert.False(manager.IsActive());
        Assert.False(manager.IsTopmost());
        Assert.True(manager.CanStartNewTrial());
    }

    [Fact]
    public async Task KeyIsRefusedByTheLicenceServer()
    {
        using var server = new LicenseServerStandIn();
        ActivationCalls.BaseAddress = server.BaseAddress;

        var response = await ActivationCalls.CheckKey("ANY-KEY", "computer-1");

        Assert.False(response.IsSuccess);
        Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
    }

    [Fact]
    public void TrialExpiresAfterThirtyDays()
    {
        Cache.Values.Activation.IsTrialMode = true;
        Cache.Values.TrialActivation.CachedTrialStartDate = DateTime.Now.AddDays(-30.2);

        TrialModeManager.UpdateTrialMode(out bool changed, out bool trialEnded);

        Assert.True(changed);
        Assert.True(trialEnded);
        Assert.False(TrialModeManager.ReadTrialMode());
    }

    [Fact]
    public void MinutesTrialThatRanOutCannotStartAgainToday()
    {
        Cache.Values.TrialActivation.MinutesAllowed = 15;
        Cache.Values.TrialActivation.TrialTimerExpireTime = DateTime.UtcNow.AddSeconds(-1);
        Assert.False(TrialTimer.IsTrialTimerActive());

        Cache.Values.TrialActivation.TrialTimerExpireDay = DateTime.Today;
        Assert.True(TrialTimer.IsTrialExpired());
    }
}
