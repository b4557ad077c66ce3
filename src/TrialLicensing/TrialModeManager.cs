/*
 * Tracks the 30-day trial for this machine from a trial start time. GetTrialRegisterTimeAsync
 * reuses the cached start time if it was checked within three days. Otherwise it asks the
 * registration server by machine id, stores the answer and promotion data in
 * Cache.Values.TrialActivation, and on any failure falls back to the cached time or the current
 * time. UpdateTrialMode turns that cached start time into whole days left and the IsTrialMode
 * flag. The days-left count lives only in a static field, while the mode flag and the start time
 * persist in the cache.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using ActivationNotifications;
using App.Dialogs;
using AppCore;
using HttpWebExtensions;
using Licensing.MachineIdentity;
using Logging;
using TrialModels;
using TrialRegistration;
using TrialRegistration2;
using ActionQueue;
using BriroTix;

namespace TrialLicensing
{
    public static class TrialModeManager
    {
        private static readonly AppLogger Log = new AppLogger("Z4316");

        public static int GetRemainingDays()
        {
            return _trialDaysLeft;
        }

        private static void SetRemainingDays(int value)
        {
            _trialDaysLeft = value;
        }

        /// <summary>
        /// Set only by UpdateTrialMode; it reads 0 until that method has run once.
        /// </summary>
        private static int _trialDaysLeft; // Cached trial days left

        public static bool ReadTrialMode()
        {
            return Cache.Values.Activation.IsTrialMode;
        }

        public static void SetTrialMode(bool value)
        {
            Cache.Values.Activation.IsTrialMode = value;
        }

        public static DateTime? GetCachedTrialStartDate()
        {
            return Cache.Values.TrialActivation.CachedTrialStartDate;
        }
        public static bool IsTrialStartUnknown()
        {
            return GetCachedTrialStartDate() == null;
        }

        /// <summary>
        /// Turns trial mode on only when no start time is cached; when a start time exists, the
        /// flag is left for UpdateTrialMode to decide from the elapsed days.
        /// </summary>
        public static void EnableTrialModeIfUnset()
        {
            if (!GetCachedTrialStartDate().HasValue)
            {
                SetTrialMode(true);
            }
        }

        public static async Task<TrialRegisterInfo> GetTrialRegisterTimeAsync()
        {
            Log.Info("Requested to get trial register time");

            // check in cache
            if (IsTrialRegisterCacheValid())
            {
                Log.Info("Using local cached register time");
                TrialRegisterInfo ret = new TrialRegisterInfo();
                ret.SetRegisterTime(Cache.Values.TrialActivation.CachedTrialStartDate.Value);
                return ret;
            }

            // Captured before the request so the result can tell whether this machine had a start
            // time before this call, since the fallback below may write one.
            DateTime? lastCachedTrialStartDate = Cache.Values.TrialActivation.CachedTrialStartDate;

            var computerId = ComputerIdentity.GetUpperMachineId();

            // When the system machine GUID can't be read, a hashed fingerprint id is used instead
            // and written to settings only when it differs from the stored one.
            if (computerId == null)
            {
                var m = ComputerIdentity.ComputeHashedGuid();

                if (Settings.Instance.Activation.ComputerId != m)
                {
                    Settings.Instance.Activation.ComputerId = m;
                }

                Log.Info("747R2", m);
                computerId = m;

            }

            Log.Info("61VRG", computerId);

            DateTime registerTime;
            try
            {
                RegisterTimeResponse registerTimeTaskResult = await TrialRegistrationClient.GetRegisterTimeAsync(computerId);

                // Every failure, whether a warning, a non-success status or a missing time, is
                // thrown so it reaches the single fallback in the catch block.
                if (registerTimeTaskResult.IsConnectivityError)
                    throw new Exception("Connectivity error while requesting trial register time");
                else if (!HttpExtensions.IsSuccessResult(registerTimeTaskResult))
                {
                    throw new Exception("Request trial register time failed. " +
                                        $"Status:{registerTimeTaskResult.StatusCode}, " +
                                        $"ErrorCode:{registerTimeTaskResult.Error?.Code}, " +
                                        $"Message:{registerTimeTaskResult.Error?.Message}");
                }

                if (string.IsNullOrWhiteSpace(registerTimeTaskResult.RegisterTime))
                    throw new Exception("Missing register_time in trial register time response");

                // Parsed with current-culture rules; a string that does not parse throws before
                // any cache field is written and also lands in the fallback.
                registerTime = DateTime.Parse(registerTimeTaskResult.RegisterTime);

                Cache.Values.TrialActivation.TrialLastCheckTime = DateTime.Now;
                Cache.Values.TrialActivation.CachedTrialStartDate = registerTime;
                Cache.Values.TrialActivation.PromotionAvailable = registerTimeTaskResult.PromotionAvailable;
                Cache.Values.TrialActivation.PromotionPercentage = registerTimeTaskResult.PromotionDiscount;
              
                Cache.Values.TrialActivation.PromotionProductId = registerTimeTaskResult.ProductId;
                // Null, zero or negative values become 0, e.g. null or -5 gives 0 and 15 stays 15;
                // with 0, TrialTimer.HasTrialMinutes reports false.
                Cache.Values.TrialActivation.MinutesAllowed = registerTimeTaskResult.MinutesAllowed > 0
                    ? registerTimeTaskResult.MinutesAllowed.Value
                    : 0;

                // The condition is checked again inside the idle-priority UI-thread callback, so
                // the license window opens only if it still holds when the callback runs.
                if (PromotionCouponDialog.ShouldSuggestPromotion())
                {
                    ActionQueue.QueueManager.EnsureRunInUiThread(() =>
                    {
                        if (PromotionCouponDialog.ShouldSuggestPromotion())
                        {
                            ShellApplication.GetAppInstance().ShowLicenseWindow(true);
                        }
                    }, "XBPCT", false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }

                Log.InfoCode("QW7UB");
            }
            catch (Exception ex)
            {
                Log.ErrorCodeException("BER02", ex);

                // fallback registerTime to cache time if exist
                if (Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
                {
                    registerTime = Cache.Values.TrialActivation.CachedTrialStartDate.Value;
                    Log.Info("Used local CachedTrialStartDate");
                }
                else
                {
                    // With nothing cached, the trial is taken to start now, and that time is saved
                    // so later calls and UpdateTrialMode see a start date.
                    registerTime = DateTime.Now;
                   
                    Cache.Values.TrialActivation.CachedTrialStartDate = registerTime;
                    Log.Info("Used the current time for CachedTrialStartDate and saved it");
                }
            }

            

            TrialRegisterInfo ret2  = new TrialRegisterInfo();
            ret2.SetRegisterTime(registerTime);
            // True when nothing was cached before this call, even if the time came from the
            // fallback.
            ret2.SetIsNewRegistration( lastCachedTrialStartDate == null );
            return ret2;

        }

        /// <summary>
        /// Valid only when both the start time and the last check time exist and the check is at
        /// most three days old, e.g. 2.5 days ago is valid and 3.2 days ago triggers a new request.
        /// </summary>
        private static bool IsTrialRegisterCacheValid()
        {
            if (Cache.Values.TrialActivation.CachedTrialStartDate == null)
                return false;
            if (Cache.Values.TrialActivation.TrialLastCheckTime == null)
                return false;
            if ((DateTime.Now - Cache.Values.TrialActivation.TrialLastCheckTime.Value).TotalDays > 3)
                return false;
            return true;
        }

  
        public static void RefreshTrialMode()
        {
            bool activationModeChanged;
            bool out2;
            UpdateTrialMode(out activationModeChanged, out out2);
        }

        /// <summary>
        /// Days left are 30 minus the whole days since the cached start, e.g. 10.7 elapsed days
        /// truncate to 10 and leave 20; at 30 or more elapsed days the count is 0 or negative and
        /// trial mode turns off. activationModeChanged reports any flip of the flag,
        /// trailMoveToNoLicenseMode only a flip from on to off; with no start date both are false
        /// and nothing changes.
        /// </summary>
        public static void UpdateTrialMode(out bool activationModeChanged, out bool trailMoveToNoLicenseMode)
        {
            trailMoveToNoLicenseMode = false;

            if (!GetCachedTrialStartDate().HasValue)
            {
                Log.ErrorAndNotify("No Cache.Values.TrialActivation.CachedTrialStartDate available", false);
                activationModeChanged = false;
                return;
            }

            var daysLaterFromStartTrail = (int)(DateTime.Now - GetCachedTrialStartDate().Value).TotalDays;
            SetRemainingDays(30 - daysLaterFromStartTrail);

            var prevIsTrailMode = ReadTrialMode();
            SetTrialMode(GetRemainingDays() > 0);
            Log.Info($"UpdateTrailMode result: DaysLeft={GetRemainingDays()}");

            activationModeChanged = (prevIsTrailMode != ReadTrialMode());
            trailMoveToNoLicenseMode = prevIsTrailMode && !ReadTrialMode();

            if (ReadTrialMode())
            {
                NotifyManager.ResetTrialActivationCheck(false);
            }
        }
    }
}
