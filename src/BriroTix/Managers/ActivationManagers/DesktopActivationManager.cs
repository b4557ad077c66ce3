/*
 * Activation manager of the desktop (non-Store) build. A licence key is activated, validated and
 * deactivated through BriroTixAccountHelper against the licence server; the 30-day trial runs
 * through TrialModeManager and the trial server; the minutes trial through TrialTimer. Nothing here
 * grants the full version by itself: it only reports the state those classes hold.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AppCore;
using BriroTix.Licensing;
using LicenseModels;
using Logging;
using Monitoring;
using Results;
using TrialLicensing;
using TrialTiming;

namespace BriroTix.Managers.ActivationManagers
{
    public class DesktopActivationManager : IMonitorWindow
    {
        private static readonly AppLogger Log = new AppLogger("D2KTM");

        private Action<bool> stateChangedHandler;

        public bool IsRunningOnStartup() => Cache.Values.Activation.IsLicenseCached;
        public bool IsActive() => BriroTixAccountHelper.IsActivated;
        public bool IsActivated() => BriroTixAccountHelper.IsActivated || IsDirty();
        public bool IsTopmost() => IsActivated() || IsTimeBasedTrialActive();
        public bool IsDirty() => TrialModeManager.ReadTrialMode() && !TrialModeManager.IsTrialStartUnknown() && !BriroTixAccountHelper.IsActivated;
        public bool IsCollapsed() => TrialModeManager.IsTrialStartUnknown();
        public bool IsLicenseKeyStored() => BriroTixAccountHelper.IsLicenseKeyStored;
        public bool IsPreviewing() => BriroTixAccountHelper.IsActivated;
        public bool IsVisible() => BriroTixAccountHelper.IsValidated;
        public int GetRetryCount() => TrialModeManager.GetRemainingDays();

        /// <summary>
        /// The admin helper takes the state the normal instance cached; it never asks a server.
        /// </summary>
        public void Reset()
        {
            BriroTixAccountHelper.IsActivated = Cache.Values.Activation.IsFullVersion;
            if (!TrialModeManager.IsTrialStartUnknown())
                TrialModeManager.RefreshTrialMode();
        }

        public void Save()
        {
            Cache.Values.Activation.IsFullVersion = BriroTixAccountHelper.IsActivated;
            Cache.Values.Activation.DaysLeft = TrialModeManager.GetRemainingDays();
            Cache.Values.Activation.IsLicenseCached = true;
        }

        /// <summary>
        /// Checks a stored key with the licence server; without an activated key, loads the
        /// 30-day trial as UwpActivationManager does: trial mode on if unset, the start time from
        /// the trial server (or its fallback), then the trial state.
        /// </summary>
        public async Task<ActivationLoadResult> LoadSettingsAsync()
        {
            var result = new ActivationLoadResult();
            try
            {
                var init = await BriroTixAccountHelper.InitializeAsync();
                // A changed computer id opens the re-register dialog, which reports the outcome.
                if (init.ComputerChanged)
                {
                    result.SetIgnored(true);
                    return result;
                }

                if (!BriroTixAccountHelper.IsActivated)
                {
                    TrialModeManager.EnableTrialModeIfUnset();
                    var registerInfo = await TrialModeManager.GetTrialRegisterTimeAsync();
                    TrialModeManager.UpdateTrialMode(out bool changed, out bool trialExpired);
                    result.SetChanged(registerInfo.GetIsNewRegistration() || changed);
                    result.SetTrialExpired(trialExpired);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorCodeException("D2KL1", ex);
                result.SetErrorMessage(ex.Message);
                return result;
            }

            result.SetSuccessful(true);
            Save();
            return result;
        }

        public void GetStatus(out bool changed, out bool trialExpired) => TrialModeManager.UpdateTrialMode(out changed, out trialExpired);
        public Action<bool> GetStateChangedHandler() => stateChangedHandler;
        public void SetStateChangedHandler(Action<bool> handler) => stateChangedHandler = handler;

        // Minutes trial

        public bool IsTimeBasedTrialActive() => TrialTimer.IsTimerRunning();
        public TimeSpan? GetRemainingTrialTime() => TrialTimer.GetRemainingTime();

        /// <summary>
        /// Called before a Pro feature is used: brings the trial days up to date and starts the
        /// minutes trial when it applies.
        /// </summary>
        public void RefreshActivation()
        {
            if (!TrialModeManager.IsTrialStartUnknown())
                TrialModeManager.RefreshTrialMode();
            TrialTimer.CheckTrialTimer();
        }

        public void AddTrialTimeChangedHandler(Action handler) => TrialTimer.AddTicked(handler);
        public void RemoveTrialTimeChangedHandler(Action handler) => TrialTimer.RemoveTicked(handler);
        public bool CanStartMinutesTrial() => TrialTimer.HasTrialMinutes();
        public bool IsMinutesTrialEndedFor24h() => TrialTimer.IsTrialExpired();
        public bool HasMinutesTrialEndedToday() => Cache.Values.TrialActivation.TrialTimerExpireDay == DateTime.Today;
        public void StartTrialMinutes() => TrialTimer.StartTrialTimer();

        // Licence page

        public bool NeedsKeyDeactivation() => BriroTixAccountHelper.IsLicenseKeyStored;
        public bool CanResetKeyUsageCount() => BriroTixAccountHelper.IsLicenseKeyStored;
        public bool IsUsingLegacyActivation() => false;
        public bool IsLegacyActivationEnabled() => true;
        public bool KeyMatchesApp() => BriroTixAccountHelper.IsProductKeyFormatValid(Settings.Instance.Activation.LicenseKey);
        public bool CanStartNewTrial() => !IsActivated() && TrialModeManager.IsTrialStartUnknown();
        public bool IsTrialPermanent() => false;
        public bool CanPurchase() => false;
        public bool IsSubscription() => BriroTixAccountHelper.IsSubscriptionLicenseKey;
        public bool IsSubscriptionActive() => BriroTixAccountHelper.IsSubscriptionLicenseKey && BriroTixAccountHelper.IsActivated;
        public bool IsAccountVerified() => BriroTixAccountHelper.IsLoggedIn;
        public ActivationState? GetActivationIssue() => BriroTixAccountHelper.ActivationIssue;
        public string GetLoggedInUserEmail() => BriroTixAccountHelper.LoginEmail;
        public string GetUnknownIssueCode() => BriroTixAccountHelper.UnknownIssueCode;
        public DateTime? GetLicenseMaxVersionTime() => BriroTixAccountHelper.MaxVersionTime;
        public int GetLicenseMaxComputers() => BriroTixAccountHelper.MaxComputers;
        public int GetLicenseMaxUsers() => BriroTixAccountHelper.MaxUsers;
        public bool IsOfflineActivationAllowed() => BriroTixAccountHelper.IsValidated;
        public void SetFullVersion(bool value) => Cache.Values.Activation.IsFullVersion = value;

        // Licence actions

        /// <summary>
        /// Registers this computer with the trial server, which answers the time of its first
        /// registration, so a trial can't be started again after it ran out.
        /// </summary>
        public async Task<MethodResult<bool>> StartThirtyDaysTrial(Window ownerWindow)
        {
            TrialModeManager.EnableTrialModeIfUnset();
            var registerInfo = await TrialModeManager.GetTrialRegisterTimeAsync();
            TrialModeManager.UpdateTrialMode(out bool changed, out bool trialExpired);
            ShellApplication.GetAppInstance().ShowActivationNotification(changed || registerInfo.GetIsNewRegistration(), false, trialExpired);
            return new MethodResult<bool>(TrialModeManager.ReadTrialMode());
        }

        public Task<MethodResult<bool>> PurchaseFromMicrosoftStore(Window ownerWindow) => Task.FromResult(new MethodResult<bool>(false));

        public void ActivateLicenseKey(string licenseKey, bool showMessages, Action onSuccess, Action<ActivationState?> onCompleted)
            => BriroTixAccountHelper.ActivateWithProductKey(licenseKey, showMessages, onSuccess, onCompleted);

        public Task LoginToLicense(Window ownerWindow, string licenseKey, Action onBrowserLoginOpen)
            => BriroTixAccountHelper.ActivateByEmailAsync(licenseKey, ownerWindow, onBrowserLoginOpen, true);

        public Task DeactivateLicense() => BriroTixAccountHelper.DeactivateAsync();
        public void RemoveLicenseInformation() => BriroTixAccountHelper.ResetActivation();

        public void ResetActivationKeyUsageCount(string licenseKey, Action onSuccess, Action<string> onError)
            => _ = BriroTixAccountHelper.ApplyProductKeyAsync(licenseKey, onSuccess, onError);

        public Task StartValidation() => BriroTixAccountHelper.CheckRegistrationAsync();

        public async Task<bool?> PerformOnlineCheckIfOfflineActivationAllowed() => await BriroTixAccountHelper.RefreshActivationAsync();
    }
}
