using NLog;
using System;
using System.Threading.Tasks;

namespace BriroTix.Managers.ActivationManagers.Common.Core
{
    public static class AppActivationManager
    {
        //Logger for this class
        private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("Z4316");
        private static int daysLeft;
        public static int GetDaysLeft() { return daysLeft; }
        private static void SetDaysLeft(int value) { daysLeft = value; }
        /// <summary>
        /// Uses the cached start date if the server was checked within the last 3 days. Otherwise
        /// it asks the server, and on failure falls back to the cache, or to now.
        /// </summary>
        public static async System.Threading.Tasks.Task<TrialRegisterTimeResult> GetTrialRegisterTimeAsync()
        {
            Log.Info("Requested to get trial register time");

            if (AppActivationManager.IsCachedRegisterTimeFresh())
            {
                Log.Info("Using local cached register time");
                var resy = new TrialRegisterTimeResult();
                resy.SetRegisterTime(BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate.Value);
                return resy;
            }

            // Read before anything is written, so IsNewRegistration reports whether a start date
            // existed when the call began.
            System.DateTime? previousStartDate = BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate;
            var mothrEboard = DevicesFeatures.GetMachineId();
            if (mothrEboard == null)
            {
                var mothrEboard2 = DevicesFeatures.GetLegacyMachineId();
                // The settings value is written only when it differs, which avoids needless
                // settings writes.
                if (BriroTix.Settings.mqb().Activation.ComputerId != mothrEboard2)
                {
                    BriroTix.Settings.mqb().Activation.ComputerId = mothrEboard2;
                }
                Log.Info("747R2", mothrEboard2);
                mothrEboard = mothrEboard2;
            }

            Log.Info("61VRG", mothrEboard);

            System.DateTime trialStartDate;

            try
            {
                trialStartDate = await J4og.K4oc.W4oR(mothrEboard);
                // The check time is set only on success, so a failed request is retried on the
                // next call instead of waiting 3 days.
                BriroTix.Cache.Values.TrialActivation.TrialLastCheckTime = System.DateTime.Now;
                BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate = trialStartDate;
                Log.M43O("QW7UB");
            }
            catch (Exception ex)
            {
                Log.y43a("BER02", ex);
                if (BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate != null)
                {
                    trialStartDate = BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate.Value;
                    Log.Info("Used local CachedTrialStartDate");
                }
                else
                {
                    // With no cache and no server, the trial starts now. TrialLastCheckTime stays
                    // unset, so the next call asks the server again.
                    trialStartDate = System.DateTime.Now;
                    BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate = trialStartDate;
                    Log.Info("Used the current time for CachedTrialStartDate and saved it");
                }
            }

            var res = new TrialRegisterTimeResult();
            res.SetRegisterTime(trialStartDate);
            res.SetIsNewRegistration(!previousStartDate.HasValue);
            return res;
        }

        private static bool IsCachedRegisterTimeFresh()
        {
            if (!BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
            {
                return false;
            }

            if (!BriroTix.Cache.Values.TrialActivation.TrialLastCheckTime.HasValue)
            {
                return false;
            }

            // Inclusive limit: a check made 3.0 days ago still counts as fresh.
            return (System.DateTime.Now - BriroTix.Cache.Values.TrialActivation.TrialLastCheckTime.Value).TotalDays <= 3;
        }
        public static System.DateTime? GetTrialStartDate() => BriroTix.Cache.Values.TrialActivation.CachedTrialStartDate;
        public static bool GetIsTrialMode() => BriroTix.Cache.Values.Activation.IsTrialMode;
        public static bool GetIsTrialNotStarted() => !GetTrialStartDate().HasValue;
        public static void EnableTrialModeIfNotStarted()
        {
            if (!GetTrialStartDate().HasValue)
            {
                SetIsTrialMode(true);
            }
        }
        public static void UpdateTrialMode()
        {
            bool a;
            bool b;
            UpdateTrialMode(out a, out b);
        }
        /// <summary>
        /// With no start date, both outputs are false and trial mode is left as it is.
        /// </summary>
        public static void UpdateTrialMode(out bool modeChanged, out bool trialEnded)
        {
            trialEnded = false;
            if (!GetTrialStartDate().HasValue)
            {
                Log.r43X("No Cache.Values.TrialActivation.CachedTrialStartDate available");
                modeChanged = false;
                return;
            }
            // Whole days truncate. 29.9 days elapsed gives 29, so 1 day is left. At 30 days the
            // result is 0 and trial mode turns off. Past that, DaysLeft goes negative.
            int num = (int)(System.DateTime.Now - GetTrialStartDate().Value).TotalDays;
            SetDaysLeft(30 - num);
            bool eva = GetIsTrialMode();
            SetIsTrialMode(GetDaysLeft() > 0);
            Log.Info($"UpdateTrailMode result: DaysLeft={GetDaysLeft()}");
            modeChanged = eva != GetIsTrialMode();
            // True only on the on-to-off transition, not when trial mode was already off.
            trialEnded = (eva && !GetIsTrialMode());
            if (GetIsTrialMode())
            {
                F4cR.G4cg.x4cE(calltoeventhandlers: false);
            }
        }
        public static void SetIsTrialMode(bool value) => BriroTix.Cache.Values.Activation.IsTrialMode = value;
    }
}
