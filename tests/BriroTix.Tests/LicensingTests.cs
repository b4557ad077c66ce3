using System.IO;
using System.Reflection;
using BriroTix.Licensing;
using BriroTix.Managers.ActivationManagers;
using BriroTix.Managers.ActivationManagers.UwpActivationManager;
using LicenseModels;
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
    private readonly DesktopActivationManager manager = new DesktopActivationManager();

    public LicensingTests()
    {
        BriroTixAccountHelper.IsActivated = false;
        BriroTixAccountHelper.IsLicenseKeyStored = false;
        BriroTixAccountHelper.IsSubscriptionLicenseKey = false;
        Cache.Values.Activation.IsTrialMode = false;
        Cache.Values.TrialActivation.CachedTrialStartDate = null;
        Cache.Values.TrialActivation.TrialLastCheckTime = null;
        Cache.Values.TrialActivation.MinutesAllowed = 0;
        Cache.Values.TrialActivation.TrialTimerExpireTime = null;
        Cache.Values.TrialActivation.TrialTimerExpireDay = null;
        // As a desktop start of BriroTix.exe: its build's release date is the version time the key
        // check sends; the app manager (user agent, version time) and the activation manager are
        // loaded as ShellApplication.LoadAppManager and LoadActivationManager do.
        Assembly.SetEntryAssembly(typeof(AppCore.ShellApplication).Assembly);
        UpdateCheckTests.NewController();
        typeof(AppCore.ShellApplication).GetMethod("SetActivationManager", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { manager });
    }

    // A first start: no key, nothing cached.
    [Fact]
    public async Task FirstLoadStartsTheTrialFromTheTrialServerAndCountsDaysDown()
    {
        using var server = new TrialServerStandIn();
        TrialRegistrationClient.BaseAddress = server.BaseAddress;

        var result = await manager.LoadSettingsAsync();

        Assert.True(result.IsSuccessful(), result.GetErrorMessage());
        Assert.True(result.IsChanged());
        Assert.NotNull(Cache.Values.TrialActivation.TrialLastCheckTime); // set only from a server answer
        Assert.True(manager.IsDirty());
        Assert.True(manager.IsTopmost());
        Assert.False(manager.IsActive());
        Assert.Equal(30, manager.GetRetryCount());

        Cache.Values.TrialActivation.CachedTrialStartDate = DateTime.Now.AddDays(-3);
        manager.RefreshActivation();
        Assert.Equal(27, manager.GetRetryCount());
    }

    // Trial mode on in cache.json but no start time, which only a trial server's answer (or the
    // load's fallback) gives.
    [Fact]
    public void TrialModeWithoutAStartTimeGivesNoProFeatures()
    {
        Cache.Values.Activation.IsTrialMode = true;

        Assert.False(manager.IsActivated());
        Assert.False(manager.IsTopmost());
    }

    // ActivateLicenseKey checks the key's format, which only a real key passes, and then takes the
    // step that the licence page's online check of the stored key (LicenseButtonsControl) takes
    // too: BriroTixAccountHelper.VerifyLicenseKeyAsync, the licence server's register call.
    [Fact]
    public async Task KeyIsRefusedByTheLicenceServer()
    {
        using var server = new LicenseServerStandIn();
        LicenseServerClient.BaseAddress = server.RestBaseAddress;
        Settings.Instance.Activation.LicenseKey = "ANY-KEY";
        Settings.Instance.Activation.ComputerIdV2 = "computer-1";

        await manager.PerformOnlineCheckIfOfflineActivationAllowed();

        Assert.False(manager.IsActive());
        Assert.False(manager.IsTopmost());
        Assert.Equal(ActivationState.LicenseKeyNotFound, manager.GetActivationIssue());
    }

    // The key's kind is stored even for a key that the licence server refused.
    [Fact]
    public void SubscriptionIsActiveOnlyWithAnActivatedKey()
    {
        BriroTixAccountHelper.IsSubscriptionLicenseKey = true;
        var store = new UwpActivationManager();

        Assert.False(store.IsSubscriptionActive());
        Assert.False(store.IsActive());
        BriroTixAccountHelper.IsActivated = true;
        Assert.True(store.IsSubscriptionActive());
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
