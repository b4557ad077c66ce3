/*
 * Shows the remaining time-limited trial time in a banner, or collapses the control when there is
 * nothing to show. OnLoaded passes OnLicenseChanged to the activation manager's AddTrialTimeChangedHandler and draws the
 * banner once. OnUnloaded passes the same handler method to RemoveTrialTimeChangedHandler. OnLicenseChanged queues
 * UpdateBanner on the dispatcher, so every redraw runs on the control's UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Unclassified.TxLib;
using Translator = Unclassified.TxLib.Tx;

namespace BriroTix.UI.Settings.Controls
{
    public partial class TimeBasedTrialBannerControl : UserControl
    {
        public TimeBasedTrialBannerControl()
        {
            InitializeComponent();
        }

        #region Event processing

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ShellApplication.GetActivationManager().AddTrialTimeChangedHandler(new Action(OnLicenseChanged));
            UpdateBanner();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ShellApplication.GetActivationManager().RemoveTrialTimeChangedHandler(new Action(OnLicenseChanged));
        }

        // Handle license changes
        private void OnLicenseChanged()
        {
            // Queued instead of called directly, so the control's properties are set on its own
            // dispatcher thread even when the callback comes from another thread.
            Dispatcher.BeginInvoke(new Action(UpdateBanner));
        }
        #endregion

        #region Methods
        private void UpdateBanner()
        {
            if (!ShellApplication.GetActivationManager().IsTimeBasedTrialActive())
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            // GetRemainingTrialTime yields a nullable TimeSpan; a missing value, zero or a negative span all
            // collapse the banner.
            if (!ShellApplication.GetActivationManager().GetRemainingTrialTime().HasValue || ShellApplication.GetActivationManager().GetRemainingTrialTime().Value <= TimeSpan.Zero)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;

            // Example: 1 h 5 min 9 s gives "01:05:09"; hh is the hours component, so any whole
            // days in the span are not shown.
            var remainingTime = ShellApplication.GetActivationManager().GetRemainingTrialTime().Value.ToString(@"hh\:mm\:ss");
            // The literal "{0}" in the translated text is replaced by plain string replacement,
            // not by string.Format.
            BannerText.Text = Translator.T("_TIME_BASED_TRIAL_SETTINGS_BANNER_").Replace("{0}", remainingTime);
        }
        #endregion
    }
}
