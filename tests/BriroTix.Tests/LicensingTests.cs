using System.IO;
using BriroTix.Licensing;
using BriroTix.Managers.ActivationManagers;
using LicenseServer;
using TrialLicensing;
using TrialRegistration2;
using TrialServer;
using TrialTiming;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// Licence and trial state lives in statics (Settings, Cache.Values, BriroTixAccountHelper), so
/// this class joins the "Settings" collection and keeps settings.json and cache.json in a temp
/// folder. Paths that reach ShellApplication's notifier or app instance (toasts, windows) can't be
/// tested here: both need the WPF runtime, which these machines can't load.
/// </summary>
[Collection("Settings")]
public class LicensingTests : TempSettingsFolder
{
    public LicensingTests()
    {
        BriroTixAccountHelper.IsActivated = false;
        BriroTixAccountHelper.IsLicenseKeyStored = false;
        Cache.Values.Activation.IsTrialMode = false;
        Cache.Values.TrialActivation.CachedTrialStartDate = null;
        Cache.Values.TrialActivation.TrialLastCheckTime = null;
        Cache.Values.TrialActivation.MinutesAllowed = 0;
        Cache.Values.TrialActivation.TrialTimerExpireTime = null;
        Cache.Values.TrialActivation.TrialTimerExpireDay = null;
    }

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

    // The steps of DesktopActivationManager.StartThirtyDaysTrial up to its closing notification,
    // which needs the WPF application instance. The requests' user agent reads the app manager,
    // set as ShellApplication.LoadAppManager does on a desktop start (UpdateCheckTests.NewController).
    [Fact]
    public async Task TrialStartRecordsItsDateWithTheTrialServerAndCountsDaysDown()
    {
        using var server = new TrialServerStandIn();
        TrialRegistrationClient.BaseAddress = server.BaseAddress;
        UpdateCheckTests.NewController();
        var manager = new DesktopActivationManager();

        TrialModeManager.EnableTrialModeIfUnset();
        var registration = await TrialModeManager.GetTrialRegisterTimeAsync();
        manager.GetStatus(out _, out bool trialExpired);

        Assert.True(registration.GetIsNewRegistration());
        Assert.NotNull(Cache.Values.TrialActivation.TrialLastCheckTime); // set only from a server answer
        Assert.Equal(registration.GetRegisterTime(), Cache.Values.TrialActivation.CachedTrialStartDate);
        Assert.False(trialExpired);
        Assert.True(manager.IsDirty());
        Assert.Equal(30, manager.GetRetryCount());

        Cache.Values.TrialActivation.CachedTrialStartDate = registration.GetRegisterTime().AddDays(-3);
        manager.RefreshActivation();
        Assert.Equal(27, manager.GetRetryCount());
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
