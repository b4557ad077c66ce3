/*
 * The activation-manager interface (obfuscated d4Ou). ShellApplication.GetActivationManager()
 * hands out one of its two implementations: UwpActivationManager for the packaged (Store) build,
 * DesktopActivationManager otherwise. The shell's names are kept; other names the callers used for
 * the same member: IsTopmost = ycPq/h49K/IsProActivated, IsDirty = s49T/IsInTrialPeriod,
 * IsPreviewing = h49e/IsLicenseLoaded/IsLicensed, IsVisible = M494/HasProLicense/IsActivationValidated,
 * IsActive = I49R/IsTrialUnlockedForever, GetRetryCount = U49Y, RefreshActivation = zcPm,
 * IsTimeBasedTrialActive = EcPj/IsLocked/IsMinutesTrialOnGoing, GetLoggedInUserEmail = GetLicenseUserEmail,
 * GetRemainingTrialTime = ccPb, Add/RemoveTrialTimeChangedHandler = FcPl/TcPy,
 * IsCollapsed = O49n, IsLicenseKeyStored = A49q/IsStoreVersion, GetActivationIssue = C41k, GetUnknownIssueCode = V49X,
 * GetLicenseMaxVersionTime = G49l, GetLicenseMaxComputers = k49O, GetLicenseMaxUsers = B49c,
 * IsOfflineActivationAllowed = w49a, SetFullVersion = h41j.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using LicenseModels;
using Results;

namespace Monitoring
{
    public interface IMonitorWindow
    {
        // State (the shell's names)

        /// <summary>Licence state was cached by an earlier run.</summary>
        bool IsRunningOnStartup();
        /// <summary>Full version (bought in the Store or activated by key), trial not counted.</summary>
        bool IsActive();
        /// <summary>Pro features are unlocked: full version, the 30-day trial or the minutes trial.</summary>
        bool IsTopmost();
        /// <summary>Full version or the 30-day trial; the minutes trial does not count.</summary>
        bool IsActivated();
        /// <summary>The 30-day trial is running.</summary>
        bool IsDirty();
        /// <summary>No 30-day trial was ever started on this computer.</summary>
        bool IsCollapsed();
        /// <summary>A licence key is stored.</summary>
        bool IsLicenseKeyStored();
        /// <summary>Activated by a licence key.</summary>
        bool IsPreviewing();
        /// <summary>The key activation was validated online.</summary>
        bool IsVisible();
        /// <summary>Days left in the 30-day trial.</summary>
        int GetRetryCount();
        /// <summary>Loads the state from the cache only (admin-helper mode).</summary>
        void Reset();
        /// <summary>Writes the state to the cache.</summary>
        void Save();
        /// <summary>Loads and checks the activation state.</summary>
        Task<ActivationLoadResult> LoadSettingsAsync();
        /// <summary>Re-evaluates the trial: whether the state changed and whether the trial expired.</summary>
        void GetStatus(out bool changed, out bool trialExpired);
        Action<bool> GetStateChangedHandler();
        void SetStateChangedHandler(Action<bool> handler);

        // Minutes (time-based) trial
        bool IsTimeBasedTrialActive();
        TimeSpan? GetRemainingTrialTime();
        void RefreshActivation();
        void AddTrialTimeChangedHandler(Action handler);
        void RemoveTrialTimeChangedHandler(Action handler);
        bool CanStartMinutesTrial();
        bool IsMinutesTrialEndedFor24h();
        bool HasMinutesTrialEndedToday();
        void StartTrialMinutes();

        // Licence page
        bool NeedsKeyDeactivation();
        bool CanResetKeyUsageCount();
        bool IsUsingLegacyActivation();
        bool IsLegacyActivationEnabled();
        bool KeyMatchesApp();
        bool CanStartNewTrial();
        bool IsTrialPermanent();
        bool CanPurchase();
        bool IsSubscription();
        bool IsSubscriptionActive();
        bool IsAccountVerified();
        ActivationState? GetActivationIssue();
        string GetLoggedInUserEmail();
        string GetUnknownIssueCode();
        DateTime? GetLicenseMaxVersionTime();
        int GetLicenseMaxComputers();
        int GetLicenseMaxUsers();
        bool IsOfflineActivationAllowed();
        void SetFullVersion(bool value);

        // Licence actions
        Task<MethodResult<bool>> StartThirtyDaysTrial(Window ownerWindow);
        Task<MethodResult<bool>> PurchaseFromMicrosoftStore(Window ownerWindow);
        void ActivateLicenseKey(string licenseKey, bool showMessages, Action onSuccess, Action<ActivationState?> onCompleted);
        Task LoginToLicense(Window ownerWindow, string licenseKey, Action onBrowserLoginOpen);
        Task DeactivateLicense();
        void RemoveLicenseInformation();
        void ResetActivationKeyUsageCount(string licenseKey, Action onSuccess, Action<string> onError);
        Task StartValidation();
        Task<bool?> PerformOnlineCheckIfOfflineActivationAllowed();
    }
}
