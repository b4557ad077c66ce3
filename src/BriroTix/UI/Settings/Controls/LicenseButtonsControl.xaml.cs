/*
 * Shows or hides each licence button and panel from the activation manager's current state and
 * runs the action behind each button. Three update methods (buttons, activation issues, key
 * suggestions) set visibility; RefreshLicenseState runs them in that order, and nearly every
 * action calls it once its work completes. When attached, the owner window's Activated event
 * refreshes the panel each time the window regains focus. Each dialog-backed action keeps its
 * dialog in a field so a second click is ignored while one is open. Slow actions disable their
 * button and show a loading icon until the call returns.
 */
using ColorPicker;
using WpfExtensions;
using BriroTix.UI.Settings.Views.Windows;
using FontAwesome.WPF;
using AppCore;
using ModernWpf;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Unclassified.TxLib;
using System.Web;
using System.Windows.Automation;
using LicenseModels;
using App.Dialogs;
using App.PromotionUi;
using ConfirmDialogs;
using Wpf.Helpers;
using Translator = Unclassified.TxLib.Tx;

namespace BriroTix.UI.Settings.Controls
{
    /// <summary>
    /// Interaction logic for LicenseButtonsControl.xaml
    /// </summary>
    public partial class LicenseButtonsControl : UserControl
    {
        /// <summary>
        /// Raised by RefreshLicenseState only when its argument is true, so subscribers are not
        /// notified on window activation.
        /// </summary>
        public event EventHandler UpdateLicenseControlsEvent;

        /// <summary>
        /// Set only by AttachToWindow and used as the owner of the key entry dialog; it stays null
        /// if that method returned early.
        /// </summary>
        private Window OwnerWindow;
        /// <summary>
        /// Each of these three dialog fields is non-null only while its dialog is open; the Closed
        /// handlers reset them to null.
        /// </summary>
        private EnterKeyWindow ActivateByLicenseKeyDialog;
        private ConfirmDialog DeactivateKeyDialog;
        private ConfirmDialog ResetKeyUsageDialog;

        /// <summary>
        /// Sets the initial visibility right after the named elements exist, before the control is
        /// loaded into a window.
        /// </summary>
        public LicenseButtonsControl()
        {
            InitializeComponent();
            UpdateLicenseButtons();
            UpdateActivationIssues();
            UpdateLicenseKeySuggestions();
        }

        private void Self_Loaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control has no window yet, and AttachToWindow
            // then does nothing.
            AttachToWindow(Window.GetWindow(this));
            WpfHelpers.SetLongToolTipDuration(PurchaseMsStoreBtnWrapper);
        }

        /// <summary>
        /// Callers can also attach to a window directly; it is skipped while the shell application
        /// instance does not exist yet.
        /// </summary>
        public void AttachToWindow(Window window)
        {
            if (window == null)
                return;

            if (ShellApplication.GetAppInstance() == null)// Trial Controls not loaded yet
                return;

            this.OwnerWindow = window;
            window.Activated += RefreshLicenseAndUpdateUIOnParentWindowActivated;
        }
        /// <summary>
        /// Only removes the Activated handler; OwnerWindow keeps its value.
        /// </summary>
        public void DetachFromWindow()
        {
            if (OwnerWindow == null)
                return;

            OwnerWindow.Activated -= RefreshLicenseAndUpdateUIOnParentWindowActivated;
        }

        private void Self_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ShellApplication.GetAppInstance() == null) // Trial Controls not loaded yet
                return;

            if (OwnerWindow != null)
                OwnerWindow.Activated -= RefreshLicenseAndUpdateUIOnParentWindowActivated;

            // Closing an open dialog raises its Closed handler, which clears the field and
            // re-enables this control.
            if (ActivateByLicenseKeyDialog?.IsVisible == true)
                ActivateByLicenseKeyDialog?.Close();

            if (DeactivateKeyDialog?.IsVisible == true)
                DeactivateKeyDialog?.Close();

            if (ResetKeyUsageDialog?.IsVisible == true)
                ResetKeyUsageDialog?.Close();
        }

        /// <summary>
        /// Passes false so regaining focus refreshes the visible state without raising
        /// UpdateLicenseControlsEvent.
        /// </summary>
        private void RefreshLicenseAndUpdateUIOnParentWindowActivated(object sender, EventArgs e)
        {
            RefreshLicenseState(false);
        }

        /// <summary>
        /// The three updates run in a fixed order because UpdateActivationIssues may show
        /// RemoveLicenseButton and DeActivateKeyDockPanel after UpdateLicenseButtons has hidden
        /// them.
        /// </summary>
        public void RefreshLicenseState(bool updatePlanel = true)
        {
            if (ShellApplication.GetAppInstance() == null) // Trial Controls not loaded yet
                return;

            UpdateLicenseButtons();
            UpdateActivationIssues();
            UpdateLicenseKeySuggestions();

            if (updatePlanel)
                UpdateLicenseControlsEvent?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Picks one of three layouts: unlocked and licensed, unlocked but not licensed, or not
        /// unlocked (trial and purchase options).
        /// </summary>
        private void UpdateLicenseButtons()
        {
            if (ShellApplication.GetActivationManager().IsActive())
            {
                // Once unlocked for good, no trial or key-activation buttons are offered.
                ActivateByLicenseKeyButtons.Visibility = StartMinutesTrialPanel.Visibility = Start30DaysTrialButton.Visibility = Visibility.Collapsed;

                if (ShellApplication.GetActivationManager().IsPreviewing())
                {
                    // A licensed user can still buy a further key, so the purchase button stays
                    // visible with different text.
                    PurchaseKeyButtonText.Text = Translator.T("Purchase another key");
                    PurchaseKeyButton.Visibility = Visibility.Visible;

                    if (ShellApplication.GetActivationManager().NeedsKeyDeactivation())
                    {
                        DeActivateKeyDockPanel.Visibility = Visibility.Visible;
                        RemoveLicenseButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        RemoveLicenseButton.Visibility = Visibility.Visible;
                    }

                    DeActivateKeyDockPanel.Visibility = ShellApplication.GetActivationManager().NeedsKeyDeactivation() ? Visibility.Visible : Visibility.Collapsed;
                    // Resetting the key usage count is offered only where the manager allows it
                    // and the licence does not use legacy activation.
                    ResetKeyUsageDockPanel.Visibility = ShellApplication.GetActivationManager().CanResetKeyUsageCount() && !ShellApplication.GetActivationManager().IsUsingLegacyActivation() ? Visibility.Visible : Visibility.Collapsed;

                    PurchaseMsStoreBtnWrapper.Visibility = Visibility.Collapsed;
                    return;
                }

                // Unlocked without a licence: all purchase, reset and deactivate options are
                // hidden, and removal is offered only when the stored key matches this app.
                PurchaseMsStoreBtnWrapper.Visibility = ResetKeyUsageDockPanel.Visibility = DeActivateKeyDockPanel.Visibility = PurchaseKeyButton.Visibility = Visibility.Collapsed;
                RemoveLicenseButton.Visibility = ShellApplication.GetActivationManager().KeyMatchesApp() ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            // Starting state for the trial branch; only the options that apply are shown again
            // below.
            DeActivateKeyDockPanel.Visibility
                = ResetKeyUsageDockPanel.Visibility
                = LicenseKeyIssuePanel.Visibility
                = StartMinutesTrialButton.Visibility
                = RemoveLicenseButton.Visibility
                = Visibility.Collapsed;

            // The minutes trial is offered only when none is running, no new 30-day trial can
            // start, and the manager allows it.
            if (!ShellApplication.GetActivationManager().IsTimeBasedTrialActive() &&
                !ShellApplication.GetActivationManager().CanStartNewTrial() &&
                ShellApplication.GetActivationManager().CanStartMinutesTrial())
            {
                // The translated text's {0} gets the allowed minutes count, so a count of 15 turns
                // "Start {0} minutes trial" into "Start 15 minutes trial".
                StartMinutesTrialButtonText.Text = Translator.T("Start _0_ minutes trial").Replace("{0}", Cache.Values.TrialActivation.MinutesAllowed.ToString());

                // The button stays visible but disabled while the trial's 24-hour wait runs or if
                // it already ended today.
                if (ShellApplication.GetActivationManager().IsMinutesTrialEndedFor24h() || 
                    ShellApplication.GetActivationManager().HasMinutesTrialEndedToday())
                {
                    WindowExtensions.DisableControl(StartMinutesTrialButton);
                }
                else
                {
                    WindowExtensions.EnableControl(StartMinutesTrialButton);
                }

                StartMinutesTrialButton.Visibility = Visibility.Visible;

                // The "available again tomorrow" note appears only when the trial ended today.
                WindowExtensions.SetVisible(TimerTrialAvailableTomorrowText, ShellApplication.GetActivationManager().HasMinutesTrialEndedToday());
                StartMinutesTrialPanel.Visibility = Visibility.Visible;
            }
            else
            {
                ActivateByLicenseKeyButtons.Visibility = Visibility.Collapsed;
            }

            // The 30-day trial is shown only if a new trial can start and the current trial is not
            // permanent.
            Start30DaysTrialButton.Visibility = ShellApplication.GetActivationManager().CanStartNewTrial() && !ShellApplication.GetActivationManager().IsTrialPermanent() ? Visibility.Visible : Visibility.Collapsed;
            PurchaseMsStoreBtnWrapper.Visibility = ShellApplication.GetActivationManager().CanPurchase() ? Visibility.Visible : Visibility.Collapsed;

            // Key purchase and key activation appear only under legacy activation; an available
            // promotion hides the purchase button, and the coupon content is shown instead by
            // UpdateLicenseKeySuggestions.
            if (ShellApplication.GetActivationManager().IsLegacyActivationEnabled())
            {
                if (PromotionCouponDialog.IsPromotionAvailable())
                {
                    PurchaseKeyButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PurchaseKeyButtonText.Text = Translator.T("Purchase Product Key");
                    PurchaseKeyButton.Visibility = Visibility.Visible;
                }
                
                ActivateByLicenseKeyButtons.Visibility = Visibility.Visible;

            } else {
                PurchaseKeyButton.Visibility = Visibility.Collapsed;
                ActivateByLicenseKeyButtons.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the issue panel only for an unlocked licence whose key matches this app and which
        /// is either unvalidated or has an activation issue.
        /// </summary>
        private void UpdateActivationIssues()
        {
            LicenseKeyIssuePanel.Visibility = Visibility.Collapsed;

            if (!ShellApplication.GetActivationManager().IsActive() || !ShellApplication.GetActivationManager().KeyMatchesApp())
                return;

            if (ShellApplication.GetActivationManager().IsVisible() && ShellApplication.GetActivationManager().GetActivationIssue() == null)
                return;

            // The three sub-panels start hidden so only the branch below decides what shows.
            ValidateActivationPanel.Visibility = ResolveLicenseIssuePanel.Visibility = ResolveLicenseByUpgradePanel.Visibility = Visibility.Collapsed;
            LicenseIssueText.Text = fdb.edo.bdt(ShellApplication.GetActivationManager());

            // With an issue, resolution buttons are offered; without one (activation just not
            // validated yet), only the validate button is shown.
            if (ShellApplication.GetActivationManager().GetActivationIssue() != null)
            {
                // Removal is always offered alongside any issue.
                RemoveLicenseButton.Visibility = Visibility.Visible;

                UpgradeLicenseKeyButton.Visibility
                    = RenewLicenseKeyButton.Visibility
                    = LicenseKeySupportButton.Visibility
                    = DeActivateKeyDockPanel.Visibility
                    = ResetKeyUseAndActivateButton.Visibility
                    = DownloadOlderVersion.Visibility
                    = ResolveByLoginToLicenseKeyButton.Visibility = Visibility.Collapsed;

                // Cleared so a tooltip from an earlier device-limit state does not stay on the
                // button for another issue.
                ResolveByLoginToLicenseKeyButton.ToolTip = null;

                switch (ShellApplication.GetActivationManager().GetActivationIssue())
                {
                    // For example, a device limit on a verified account shows reset-and-activate,
                    // upgrade, and login-to-licence with a tooltip naming the licence email.
                    case ActivationState.ComputerLimitReached:
                        ResetKeyUseAndActivateButton.Visibility = Visibility.Visible;
                        UpgradeLicenseKeyButton.Visibility = Visibility.Visible;

                        if (ShellApplication.GetActivationManager().IsAccountVerified())
                        {
                            ResolveByLoginToLicenseKeyButton.Visibility = Visibility.Visible;
                            ResolveByLoginToLicenseKeyButton.ToolTip = string.Format(Translator.T("_ACTIVATION_NOTE_RESOLVE_DEVICE_LIMIT_BY_EMAIL_"), ShellApplication.GetActivationManager().GetLoggedInUserEmail());
                        }

                        break;

                    case ActivationState.VersionTimeExpired:
                        UpgradeLicenseKeyButton.Visibility = Visibility.Visible;
                        LicenseKeySupportButton.Visibility = Visibility.Visible;
                        break;

                    case ActivationState.ExpiredLicense:
                        RenewLicenseKeyButton.Visibility = Visibility.Visible;
                        DownloadOlderVersion.Visibility = Visibility.Visible;
                        break;

                    case ActivationState.Refunded:
                    case ActivationState.Revoked:
                        LicenseKeySupportButton.Visibility = Visibility.Visible;
                        break;

                    case ActivationState.TransferedToAnotherUser:
                        ResolveByLoginToLicenseKeyButton.Visibility = Visibility.Visible;
                        break;
                    // Any other issue falls back to the support button.
                    default:
                        LicenseKeySupportButton.Visibility = Visibility.Visible;
                        break;
                }

                if (RenewLicenseKeyButton.Visibility == Visibility.Visible || UpgradeLicenseKeyButton.Visibility == base.Visibility)
                {
                    RefreshActivationPanel.Visibility = RetryLoginPanel.Visibility = Visibility.Collapsed;

                    // An exceeded version offers a retry login naming the logged-in email; other
                    // cases here offer an online activation refresh.
                    if (ShellApplication.GetActivationManager().GetActivationIssue() == ActivationState.VersionTimeExpired)
                    {
                        RetryLoginText.Text = string.Format(Translator.T("_ACTIVATION_ISSUE_RETRY_LOGIN_TEXT_"), ShellApplication.GetActivationManager().GetLoggedInUserEmail());
                        RetryLoginPanel.Visibility = Visibility.Visible;
                    }
                    else
                        RefreshActivationPanel.Visibility = Visibility.Visible;

                    ResolveLicenseByUpgradePanel.Visibility = Visibility.Visible;
                }

                // The group header text depends on whether the upgrade group is also shown.
                ResolveLicenseIssuePanel.Header = Translator.T(ResolveLicenseByUpgradePanel.Visibility == Visibility.Visible ? "Resolve license issue _no upgrade_" : "Resolve license issue_");
                ResolveLicenseIssuePanel.Visibility = Visibility.Visible;
            } else
                ValidateActivationPanel.Visibility = Visibility.Visible;

            LicenseIssueText.Visibility = base.Visibility;
            LicenseKeyIssuePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows at most one suggestion: linking the verified account to a non-legacy licence, or a
        /// promotion coupon while not unlocked for good.
        /// </summary>
        private void UpdateLicenseKeySuggestions() {

            LicenseKeySuggestionsPanel.Visibility = Visibility.Collapsed;
            LicenseKeySuggestionsPanelLoginContent.Visibility = Visibility.Collapsed;
            PromotionCouponContent.Visibility = Visibility.Collapsed;

            if (ShellApplication.GetActivationManager().IsPreviewing() && ShellApplication.GetActivationManager().IsAccountVerified() && !ShellApplication.GetActivationManager().IsUsingLegacyActivation())
            {
                LicenseKeySuggestionText.Text = string.Format(Translator.T("_ACTIVATION_SUGGESTION_ASSOCIATE_ACCOUNT_"), ShellApplication.GetActivationManager().GetLoggedInUserEmail());
                LicenseKeySuggestionsPanelLoginContent.Visibility = LicenseKeySuggestionsPanel.Visibility = Visibility.Visible;
            } else if (!ShellApplication.GetActivationManager().IsActive() && PromotionCouponDialog.IsPromotionAvailable()) {
                PromotionCouponContent.Visibility = Visibility.Visible;
                LicenseKeySuggestionsPanel.Visibility = Visibility.Visible;
            }
        }

        private async void Start30DaysTrialButton_Click(object sender, RoutedEventArgs e)
        {
            // The manager receives null for its single argument; the button is hidden before the
            // refresh so it cannot be clicked again meanwhile.
            await ShellApplication.GetActivationManager().StartThirtyDaysTrial(null);

            Start30DaysTrialButton.Visibility = Visibility.Collapsed;
            RefreshLicenseState();
        }

        private void StartMinutesTrialButton_Click(object sender, RoutedEventArgs e)
        {
            ShellApplication.GetActivationManager().StartTrialMinutes();
            RefreshLicenseState();
        }

        private async void PurchaseMsStoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes only when the Store purchase reports success.
            if ((await ShellApplication.GetActivationManager().PurchaseFromMicrosoftStore(Window.GetWindow(this))).Value)
                RefreshLicenseState();
        }

        private void PurchaseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/purchase/") { UseShellExecute = true });
        }

        private void ActivateByLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            OpenActivateByLicenseKeyDialog();
        }

        /// <summary>
        /// The control stays disabled while the dialog is open; ActivateLicense_Closed re-enables
        /// it, clears the field and refreshes.
        /// </summary>
        private void OpenActivateByLicenseKeyDialog(bool newKeyActivation = true, Func<string, bool> specialKeyCheck = null)
        {
            if (ActivateByLicenseKeyDialog != null)
                return;

            ActivateByLicenseKeyDialog = new EnterKeyWindow { Owner = OwnerWindow };
            ActivateByLicenseKeyDialog.SupportButtonVisible = newKeyActivation;
            ActivateByLicenseKeyDialog.ApplyProductKey = specialKeyCheck;
            ActivateByLicenseKeyDialog.KeyActivationSuccess = ActivateLicense_KeyActivationSuccess;

            ActivateByLicenseKeyDialog.Closed += ActivateLicense_Closed;
            this.IsEnabled = false;
            ActivateByLicenseKeyDialog.Show();
        }

        private void ActivateLicense_KeyActivationSuccess()
        {
            // Queued on the dispatcher, so the login runs on the UI thread after the dialog's
            // success callback has returned.
            Dispatcher.InvokeAsync<Task>(LoginAfterKeyActivation);
        }

        /// <summary>
        /// The loading icon is chosen by state: the suggestions-panel login icon when licensed,
        /// otherwise the issue panel's login icon.
        /// </summary>
        private async Task LoginAfterKeyActivation()
        {
            if (ShellApplication.GetActivationManager().IsPreviewing())
                await LoginToLicenseForActivation(LoginToLicenseLoadingIcon);
            else
                await LoginToLicenseForActivation(ResolveByLoginToLicenseLoadingIcon);
        }

        private void ActivateLicense_Closed(object sender, EventArgs e)
        {
            ActivateByLicenseKeyDialog = null;
            this.IsEnabled = true;
            RefreshLicenseState();
        }

        private async void ActivateByLicenseKeyUsingLoginButton_Click(object sender, RoutedEventArgs e)
        {
            var task = LoginToLicenseForActivation(ActivateByLoginToLicenseKeyLoadingIcon);

            await task;
        }

        private void DeActivateKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (DeactivateKeyDialog != null)
                return;

            DeactivateKeyDialog = new ConfirmDialog
            {
                Message = { Text = Translator.T("_ARE_YOU_SURE_YOU_WANT_TO_DEACTIVATE_THE_PROGRAM_") },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            DeactivateKeyDialog.YesButtonClicked += DeactivateKeyDialog_Confirmed;
            DeactivateKeyDialog.Closed += DeactivateKeyDialog_Closed;
            this.IsEnabled = false;
            DeactivateKeyDialog.Show();
        }

        /// <summary>
        /// Only shows the busy state; the deactivation itself runs in the Closed handler once
        /// confirmation is checked.
        /// </summary>
        private void DeactivateKeyDialog_Confirmed(object sender, EventArgs e)
        {
            DeActivateKeyButton.IsEnabled = false;
            DeactivateLoadingIcon.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The field stays set during the await, so further deactivate clicks are ignored until it
        /// finishes.
        /// </summary>
        private async void DeactivateKeyDialog_Closed(object sender, EventArgs e)
        {
            if (DeactivateKeyDialog.IsConfirmed())
            {
                await ShellApplication.GetActivationManager().DeactivateLicense();

                DeActivateKeyButton.IsEnabled = true;
                DeactivateLoadingIcon.Visibility = Visibility.Collapsed;
                RefreshLicenseState();
            }

            DeactivateKeyDialog = null;
            this.IsEnabled = true;
        }

        /// <summary>
        /// A licensed key is deactivated through the manager; otherwise only the stored licence
        /// information is removed. The success message is shown in both cases.
        /// </summary>
        private async void RemoveLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            if (ShellApplication.GetActivationManager().IsPreviewing())
                await ShellApplication.GetActivationManager().DeactivateLicense();
            else
                ShellApplication.GetActivationManager().RemoveLicenseInformation();

            RefreshLicenseState();

            ShellApplication.GetNotifier().ShowInformation(Translator.T("License key successfully removed"), "BriroTix");
        }

        private void ResetKeyUsageButton_Click(object sender, RoutedEventArgs e)
        {
            if (ResetKeyUsageDialog != null)
                return;

            ResetKeyUsageDialog = new ConfirmDialog
            {
                Message = { Text = Translator.T("_RESET_ACTIVATION_KEY_DIALOG_MESSAGE_") },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            ResetKeyUsageDialog.YesButtonClicked += ResetKeyUsageDialog_Confirmed;
            ResetKeyUsageDialog.Closed += ResetKeyUsageDialog_Closed;
            this.IsEnabled = false;
            ResetKeyUsageDialog.Show();
        }

        /// <summary>
        /// Resetter is passed as the end action, so the button and icon are restored whether the
        /// reset succeeds or fails.
        /// </summary>
        private void ResetKeyUsageDialog_Confirmed(object sender, EventArgs e)
        {
            this.ResetKeyUsageButton.IsEnabled = false;
            this.ResetKeyUsageLoadingIcon.Visibility = Visibility.Visible;
            ResetKeyUsage(null, Resetter);
        }

        private void ResetKeyUsageDialog_Closed(object sender, EventArgs e)
        {
            ResetKeyUsageDialog = null;
            this.IsEnabled = true;
        }
        
        void Resetter() {
            this.ResetKeyUsageButton.IsEnabled = true;
            this.ResetKeyUsageLoadingIcon.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the key from a settings copy and runs actionOnSuccess and then actionAtEnd on
        /// success, or only actionAtEnd on failure, so the end action runs exactly once on either
        /// path.
        /// </summary>
        private void ResetKeyUsage(Action actionOnSuccess = null, Action actionAtEnd = null)
        {
            ShellApplication.GetActivationManager().ResetActivationKeyUsageCount(
                BriroTix.Settings.Instance.Clone().Activation.LicenseKey,
            () =>
            {
                ShellApplication.GetNotifier().ShowSuccess(Translator.T("_KEY_RESET_SUCCESS_NOTIFICATION_"), "BriroTix");

                actionOnSuccess?.Invoke();
                actionAtEnd?.Invoke();

            },
            (errorMessage) =>
            {
                ShellApplication.GetNotifier().ShowError(string.Format(Translator.T("Failed to reset the usage count of the activation key_ Reason_"), errorMessage));
                actionAtEnd?.Invoke();
            });
        }

        /// <summary>
        /// On success the key is activated again before the busy state is cleared; on failure only
        /// the busy state is cleared.
        /// </summary>
        private void ResetKeyUseAndActivateButton_Click(object sender, RoutedEventArgs e)
        {
            ResetKeyUseAndActivateButton.IsEnabled = false;
            ResetKeyAndActivateLoadingIcon.Visibility = Visibility.Visible;
            ResetKeyUsage(ActivateAfterKeyReset, ResetKeyAndActivateFinished);
        }

        private void ActivateAfterKeyReset()
        {
            // The manager calls RefreshLicenseState through the success callback passed here.
            ShellApplication.GetActivationManager().ActivateLicenseKey(BriroTix.Settings.Instance.Clone().Activation.LicenseKey, true, () => RefreshLicenseState(), null);
        }

        /// <summary>
        /// Runs right after ActivateLicenseKey is called, so the button is enabled again without
        /// waiting for the activation's callback.
        /// </summary>
        private void ResetKeyAndActivateFinished()
        {
            ResetKeyUseAndActivateButton.IsEnabled = true;
            ResetKeyAndActivateLoadingIcon.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Disables the whole control for the login; the manager's callback hides the given icon,
        /// then the control is re-enabled and refreshed once the login task completes.
        /// </summary>
        private async Task LoginToLicenseForActivation(LoadingAnimationControl loginLoadingAnimationControl)
        {
            IsEnabled = false;

            loginLoadingAnimationControl.Visibility = Visibility.Visible;

            await ShellApplication.GetActivationManager().LoginToLicense(System.Windows.Window.GetWindow(this), 
                BriroTix.Settings.Instance.Clone().Activation.LicenseKey,
                () => loginLoadingAnimationControl.Visibility = Visibility.Collapsed);

            IsEnabled = true;
            RefreshLicenseState();
        }

        /// <summary>
        /// After validation, reports success if validated, a warning if still licensed but
        /// unvalidated, or else the described activation issue.
        /// </summary>
        private async void ValidateActivationButton_Click(object sender, RoutedEventArgs e)
        {
            ValidateActivationButton.IsEnabled = false;
            ValidatingKeyIcon.Visibility = Visibility.Visible;
            await ShellApplication.GetActivationManager().StartValidation();
            ValidatingKeyIcon.Visibility = Visibility.Collapsed;
            ValidateActivationButton.IsEnabled = true;

            if (ShellApplication.GetActivationManager().IsVisible())
            {
                ShellApplication.GetNotifier().ShowSuccess(Translator.T("Validation Successful"), "BriroTix");
            }
            else if (ShellApplication.GetActivationManager().IsPreviewing())
            {
                ShellApplication.GetNotifier().ShowWarning(Translator.T("Could not validate the activation key with the server"));
            } else {
                ShellApplication.GetNotifier().ShowError(fdb.edo.bdt(ShellApplication.GetActivationManager()));
            }
            
            RefreshLicenseState();
        }

        /// <summary>
        /// The special check returns true after showing an error when the entered key equals the
        /// current stored key, and false for any other key.
        /// </summary>
        private void UseAnotherKeyButton_Click(object sender, RoutedEventArgs e)
        {
            OpenActivateByLicenseKeyDialog(true, (licenseKey) => {
                if (licenseKey == BriroTix.Settings.Instance.Clone().Activation.LicenseKey)
                {
                    ShellApplication.GetNotifier().ShowError(Translator.T("_CHANGE_LICENSE_FAILED_ALREADY_IN_USE_"));
                    return true;
                }

                return false;
            });
        }

        private async void LoginToLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            var task = LoginToLicenseForActivation(LoginToLicenseLoadingIcon);
          
            await task;
        }

        private void LicenseKeySupportButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/contact/") { UseShellExecute = true });
        }

        private void DownloadOlderVersion_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://github.com/example-org/example-app/releases") { UseShellExecute = true });
        }

        private async void ResolveByLoginToLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            var task = LoginToLicenseForActivation(ResolveByLoginToLicenseLoadingIcon);

            await task;
        }

        private async void RetryLoginButton_Click(object sender, RoutedEventArgs e)
        {
            var task = LoginToLicenseForActivation(ReTryLoginLoadingIcon);

            await task;
        }

        /// <summary>
        /// The stored key is escaped for the query string; a null key becomes empty.
        /// </summary>
        private void UpgradeLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/upgrade-license?license-key=" + Uri.EscapeDataString(BriroTix.Settings.Instance.Clone().Activation.LicenseKey ?? string.Empty)) { UseShellExecute = true });
        }
        private void RenewLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/upgrade-license?license-key=" + Uri.EscapeDataString(BriroTix.Settings.Instance.Clone().Activation.LicenseKey ?? string.Empty)) { UseShellExecute = true });
        }

        /// <summary>
        /// The "== true" test treats both false and null as "no change" and shows a message instead
        /// of refreshing.
        /// </summary>
        private async void RefreshActivationButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshActivationButton.IsEnabled = false;
            RefreshActivationLoadingIcon.Visibility = Visibility.Visible;
            if (await ShellApplication.GetActivationManager().PerformOnlineCheckIfOfflineActivationAllowed() == true)
            {
                RefreshActivationButton.IsEnabled = true;
                RefreshActivationLoadingIcon.Visibility = Visibility.Collapsed;
                RefreshLicenseState();
            } else
            {
                RefreshActivationButton.IsEnabled = true;
                RefreshActivationLoadingIcon.Visibility = Visibility.Collapsed;
                ShellApplication.GetNotifier().ShowInformation(Translator.T("No license changes detected"), "BriroTix");
            }
        }
    }
}
