/*
 * Runs a minute-based trial while the app is neither activated nor in its trial period.
 * CheckTrialTimer decides whether to start, and StartTrialTimer sets a UTC expiry, resuming a
 * saved one if it still lies ahead. A one-second DispatcherTimer on the app dispatcher then calls
 * OnTimerTick until activation or expiry. A non-null _timer is the running flag. The expiry is
 * persisted in Cache.Values.TrialActivation so a restart can resume it, and on expiry today's date
 * is stored so CheckTrialTimer starts no new run that day.
 */
using System;
using System.Windows.Threading;
using AppCore;
using Logging;
using NotificationService;
using Unclassified.TxLib;
using BriroTix;

namespace TrialTiming
{
    public static class TrialTimer
    {
        private static readonly AppLogger Log = new AppLogger("T7R1L");

        private static DispatcherTimer _timer;
        private static DateTime _expireTime;
        private static bool _lowTimeNotified;
        /// <summary>
        /// Latches true once HasActiveLicenseOrWindows passes during a run; it is passed to the
        /// final notification and reset on start and on expiry.
        /// </summary>
        private static bool _hadActiveLicense;
        private static Action _ticked;

        public static void AddTicked(Action handler)
        {
            _ticked += handler;
        }

        public static void RemoveTicked(Action handler)
        {
            _ticked -= handler;
        }

        public static bool IsTimerRunning()
        {
            return _timer != null;
        }

        public static TimeSpan? GetRemainingTime()
        {
            if (!IsTimerRunning())
                return null;
            return _expireTime - DateTime.UtcNow;
        }

        public static bool HasTrialMinutes()
        {
            return Cache.Values.TrialActivation.MinutesAllowed > 0;
        }

        public static bool IsTrialTimerActive()
        {
            if (HasTrialMinutes() && Cache.Values.TrialActivation.TrialTimerExpireTime.HasValue)
                return Cache.Values.TrialActivation.TrialTimerExpireTime.Value > DateTime.UtcNow;
            return false;
        }

        public static bool IsTrialExpired()
        {
            // True when the timer already ran out today (local date) or a saved expiry time is
            // still in the future; CheckTrialTimer does not start in either case.
            return Cache.Values.TrialActivation.TrialTimerExpireDay == DateTime.Today || IsTrialTimerActive();
        }

        public static void CheckTrialTimer()
        {
            if (!HasTrialMinutes())
                return;
            if (ShellApplication.HasIpcClient())
                return;
            if (ShellApplication.GetActivationManager().IsActivated())
                return;
            if (ShellApplication.GetActivationManager().IsDirty() || IsTimerRunning())
                return;
            if (IsTrialExpired())
                return;
            StartTrialTimer();
        }

        public static void StartTrialTimer()
        {
            if (_timer != null)
                return;

            _hadActiveLicense = false;
            int minutes;
            DateTime now = DateTime.UtcNow;
            DateTime? savedExpireTime = Cache.Values.TrialActivation.TrialTimerExpireTime;
            // Resuming keeps the saved deadline so a restart grants no fresh minutes; minutes are
            // truncated, e.g. 4 min 50 s left reports 4.
            if (savedExpireTime.HasValue && savedExpireTime.Value > now)
            {
                _expireTime = savedExpireTime.Value;
                minutes = (int)(_expireTime - now).TotalMinutes;
            }
            else
            {
                // A fresh run counts MinutesAllowed from now, e.g. 30 gives a UTC expiry 30
                // minutes ahead, and saves it for resuming.
                minutes = Cache.Values.TrialActivation.MinutesAllowed;
                _expireTime = now.AddMinutes(minutes);
                Cache.Values.TrialActivation.TrialTimerExpireTime = _expireTime;
            }

            _lowTimeNotified = false;
            if (_timer == null)
            {
                _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnTimerTick,
                    ShellApplication.GetAppInstance().Dispatcher);
            }
            _timer.Start();
            Log.Info($"Timer trial started for {minutes} minutes");

            if (!ShellApplication.HasIpcClient())
            {
                ShellApplication.GetAppInstance().SetDefinedLanguage(false);
                // The {0} placeholder in the translated toast text is filled with the whole
                // minutes computed above.
                ShellApplication.GetNotifier()?.ShowWarning(
                    Tx.T("_TIME_BASED_TRIAL_STARTED_TOAST_").Replace("{0}", minutes.ToString()), null, null, null);
            }

            ShellApplication.GetAppInstance()?.ShowActivationNotification(true, false, false, false, false);
            _ticked?.Invoke();
        }

        private static void OnTimerTick(object sender, EventArgs e)
        {
            if (ShellApplication.GetActivationManager().IsActivated())
            {
                _timer?.Stop();
                _timer = null;
                _ticked?.Invoke();
                return;
            }

            TimeSpan? remaining = GetRemainingTime();
            if (!remaining.HasValue)
            {
                Log.ErrorAndNotify("Trial timer remaining is null. Should not happen. Error", false);
                _timer?.Stop();
                _timer = null;
                _ticked?.Invoke();
                return;
            }

            // Once set, the latch stays true for the rest of the run even if the check later
            // fails.
            if (!_hadActiveLicense && ShellApplication.HasActiveLicenseOrWindows())
                _hadActiveLicense = true;

            if (!ShellApplication.HasIpcClient() && !_lowTimeNotified)
            {
                // Warns once per run when 3 minutes or less remain, and only while
                // HasActiveLicenseOrWindows holds; the text's {0} is filled with the total allowed
                // minutes.
                if (GetRemainingTime().Value.TotalMinutes <= 3 && ShellApplication.HasActiveLicenseOrWindows())
                {
                    NotificationManager2 notifier = ShellApplication.GetNotifier();
                    notifier?.ShowWarning(
                        Tx.T("_TIME_BASED_TRIAL_3_MINUTES_LEFT_TOAST_")
                            .Replace("{0}", Cache.Values.TrialActivation.MinutesAllowed.ToString()), null, null, null);
                    _lowTimeNotified = true;
                }
            }

            // On expiry the timer is cleared, today's date is recorded and the saved expiry is
            // removed, so a later start begins a fresh run instead of resuming. The latch is
            // copied before the reset so the notification still receives its value.
            if (GetRemainingTime().Value.TotalSeconds <= 0)
            {
                _timer?.Stop();
                _timer = null;
                _expireTime = DateTime.MinValue;
                Cache.Values.TrialActivation.TrialTimerExpireDay = DateTime.Today;
                Cache.Values.TrialActivation.TrialTimerExpireTime = null;
                bool hadActiveLicense = _hadActiveLicense;
                _hadActiveLicense = false;
                ShellApplication.GetAppInstance()?.ShowActivationNotification(true, false, false, true, hadActiveLicense);
            }

            // Subscribers run after every tick, including the one that ended the run, so
            // IsTimerRunning and GetRemainingTime already reflect the new state.
            _ticked?.Invoke();
        }
    }
}
