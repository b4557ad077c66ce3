namespace BriroTix.UI.Settings.Controls
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Unclassified.TxLib;
    using BriroTix.UserControls;

    /// <summary>
    /// Interaktionslogik für LicenseButtonsControl.xaml
    /// </summary>
    public partial class LicenseButtonsControl : UserControl
    {
        /// <summary>
        /// Window whose activation triggers a refresh. It is set only by ObserveWindow, and only
        /// when a window exists and App.Instance is not null.
        /// </summary>
        private Window mWindow;
        private LicenseKeyPopup mAddLicenseDialog;
        private TwoChoicePopup mRemoveLicenseDialog;
        private TwoChoicePopup mResetUseCountDialog;

        /// <summary>
        /// Raised by CheckLicense after a refresh, except when the refresh comes from window
        /// activation.
        /// </summary>
        public event EventHandler UpdateLicenseControlsEvent;

        /// <summary>
        /// Builds the initial button state before the control is loaded, so the panel is already
        /// consistent on first render.
        /// </summary>
        public LicenseButtonsControl()
        {
            this.InitializeComponent();
            this.UpdateLicenseButtons();
            this.UpdateLicenseStatus();
            this.UpdateKeysSuggestionsPanel();
        }

        /// <summary>
        /// Subscribes to the host window here because Window.GetWindow only finds a window once the
        /// control is in the visual tree. The price initialisation task is not awaited.
        /// </summary>
        private void LicenseButtonsControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.ObserveWindow(Window.GetWindow(this));
            _ = this.PurchaseMsStoreBtnWrapper.InitializePriceController();
        }

        /// <summary>
        /// Returns without subscribing, and leaves mWindow unchanged, when there is no window or no
        /// App.Instance.
        /// </summary>
        public void ObserveWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            if (App.Instance == null)
            {
                return;
            }

            this.mWindow = window;

            window.Activated += this.Window_Activated;
        }

        /// <summary>
        /// Removing a handler that was never added is a no-op for C# events, so calling this twice
        /// is harmless. mWindow stays set.
        /// </summary>
        public void UnobserveWindow()
        {
            if (this.mWindow == null)
            {
                return;
            }

            this.mWindow.Activated -= this.Window_Activated;
        }

        /// <summary>
        /// Unsubscribes and closes any popup still open. Each popup's Closed handler then clears
        /// its field and re-enables the control.
        /// </summary>
        private void LicenseButtonsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.Instance == null)
            {
                return;
            }

            if (this.mWindow != null)
            {
                this.mWindow.Activated -= this.Window_Activated;
            }

            if (this.mAddLicenseDialog?.IsVisible == true)
            {
                this.mAddLicenseDialog.Close();
            }

            if (this.mRemoveLicenseDialog?.IsVisible == true)
            {
                this.mRemoveLicenseDialog.Close();
            }

            if (this.mResetUseCountDialog?.IsVisible == true)
            {
                this.mResetUseCountDialog.Close();
            }
        }

        /// <summary>
        /// Re-reads the license each time the window gains focus, so changes made outside the
        /// window show up when the user returns. Passes false so UpdateLicenseControlsEvent is not
        /// raised on every focus change.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            this.CheckLicense(false);
        }

        /// <summary>
        /// Order matters. UpdateLicenseStatus overrides the RemoveLicenseButton and
        /// DeActivateKeyDockPanel visibility set by UpdateLicenseButtons, so it must run second.
        /// </summary>
        public void CheckLicense(bool isTriggerCustomEvent = true)
        {
            if (App.Instance == null)
            {
                return;
            }

            this.UpdateLicenseButtons();
            this.UpdateLicenseStatus();
            this.UpdateKeysSuggestionsPanel();
            if (isTriggerCustomEvent)
            {
                this.UpdateLicenseControlsEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Every branch sets the visibility of each button it governs, because this runs repeatedly
        /// on the same controls.
        /// </summary>
        private void UpdateLicenseButtons()
        {
            // Hide buttons
            if (App.CheckLicense().IsActive)
            {
                this.ActivateByLicenseKeyButtons.Visibility = this.Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                if (App.CheckLicense().HasProductKey)
                {
                    // An active product key keeps purchasing available, relabelled as buying
                    // another key.
                    this.PurchaseKeyButtonText.Text = Tx.T("Purchase another key");
                    this.PurchaseKeyButton.Visibility = Visibility.Visible;
                    // On this PC the key is deactivated rather than removed. Removal is offered
                    // only when this PC is not activated.
                    if (App.CheckLicense().IsThisPCActivated)
                    {
                        this.DeActivateKeyDockPanel.Visibility = Visibility.Visible;
                        this.RemoveLicenseButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.RemoveLicenseButton.Visibility = Visibility.Visible;
                    }

                    this.DeActivateKeyDockPanel.Visibility = App.CheckLicense().IsThisPCActivated ? Visibility.Visible : Visibility.Collapsed;
                    // Resetting device usage is hidden for refunded keys even when a reset is
                    // allowed.
                    this.ResetKeyUsageDockPanel.Visibility = App.CheckLicense().CanResetUseCount && !App.CheckLicense().IsProductKeyRefunded ? Visibility.Visible : Visibility.Collapsed;
                    this.PurchaseMsStoreBtnWrapper.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.DeActivateKeyDockPanel.Visibility = this.ResetKeyUsageDockPanel.Visibility = Visibility.Collapsed;
                    this.PurchaseMsStoreBtnWrapper.Visibility = this.PurchaseKeyButton.Visibility = Visibility.Collapsed;
                    // Active without a product key: the only action left is removal, and only when
                    // an account is associated.
                    this.RemoveLicenseButton.Visibility = App.CheckLicense().HasAssociatedAccount ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                this.RemoveLicenseButton.Visibility = this.DeActivateKeyDockPanel.Visibility = this.ResetKeyUsageDockPanel.Visibility = this.LicenseKeyIssuePanel.Visibility = Visibility.Collapsed;
                // The trial is offered only when HasLicenseKey holds and the trial has not been
                // used.
                this.Start30DaysTrialButton.Visibility = App.CheckLicense().HasLicenseKey && App.CheckLicense().IsTrialUsed == false ? Visibility.Visible : Visibility.Collapsed;
                this.PurchaseMsStoreBtnWrapper.Visibility = App.CheckLicense().CanBePurchasedInStore ? Visibility.Visible : Visibility.Collapsed;
                // Purchasing and key entry are both gated on a key being present.
                if (App.CheckLicense().IsLicenseKeyPresent())
                {
                    this.PurchaseKeyButtonText.Text = Tx.T("Purchase Product Key");
                    this.PurchaseKeyButton.Visibility = Visibility.Visible;
                    this.ActivateByLicenseKeyButtons.Visibility = Visibility.Visible;
                }
                else
                {
                    this.PurchaseKeyButton.Visibility = Visibility.Collapsed;
                    this.ActivateByLicenseKeyButtons.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The issue panel is shown only for an active license with an associated account. If
        /// activation is validated and there is no issue state, it stays hidden. If activation is
        /// not validated and there is no issue, only the Validate button is shown.
        /// </summary>
        private void UpdateLicenseStatus()
        {
            this.LicenseKeyIssuePanel.Visibility = Visibility.Collapsed;
            if (!App.CheckLicense().IsActive || !App.CheckLicense().HasAssociatedAccount)
            {
                return;
            }

            if (App.CheckLicense().IsActivationValidated)
            {
                if (App.CheckLicense().CheckIssueState() == null)
                {
                    return;
                }
            }

            this.ValidateActivationPanel.Visibility = this.ResolveLicenseIssuePanel.Visibility = this.ResolveLicenseByUpgradePanel.Visibility = Visibility.Collapsed;
            this.LicenseIssueText.Text = CheckLicenseState.ActivationIssueDisplayString(App.CheckLicense());

            // First collapses every resolve option, then each issue state re-enables its own set.
            // Any state not listed falls back to the support button.
            if (App.CheckLicense().CheckIssueState().HasValue)
            {
                this.RemoveLicenseButton.Visibility = Visibility.Visible;
                this.UpgradeLicenseKeyButton.Visibility = this.RenewLicenseKeyButton.Visibility = this.LicenseKeySupportButton.Visibility = this.DeActivateKeyDockPanel.Visibility = this.ResetKeyUseAndActivateButton.Visibility = this.ResolveByLoginToLicenseKeyButton.Visibility = this.DownloadOlderVersion.Visibility = Visibility.Collapsed;
                // Cleared so the email note from a device-limit state does not linger after the
                // state changes.
                this.ResolveByLoginToLicenseKeyButton.ToolTip = null;

                if (App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_ACTIVATED_DEVICE_LIMIT_REACHED)
                {
                    this.ResetKeyUseAndActivateButton.Visibility = Visibility.Visible;
                    this.UpgradeLicenseKeyButton.Visibility = Visibility.Visible;
                    if (App.CheckLicense().CanResolveDeviceLimitByEmail)
                    {
                        this.ResolveByLoginToLicenseKeyButton.Visibility = Visibility.Visible;
                        // The tooltip names the associated account email the device limit can be
                        // resolved through.
                        this.ResolveByLoginToLicenseKeyButton.ToolTip = string.Format(Tx.T("_ACTIVATION_NOTE_RESOLVE_DEVICE_LIMIT_BY_EMAIL_"), App.CheckLicense().AssociatedUserEmail);
                    }
                }
                else if (App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_ACTIVATED_PRODUCT_KEY_RDP_INCOMPATIBLE)
                {
                    this.UpgradeLicenseKeyButton.Visibility = Visibility.Visible;
                    this.LicenseKeySupportButton.Visibility = Visibility.Visible;
                }
                else if (App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_ACTIVATED_PRODUCT_KEY_EXPIRED)
                {
                    this.RenewLicenseKeyButton.Visibility = this.DownloadOlderVersion.Visibility = Visibility.Visible;
                }
                else if (App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_VALIDATED_CRITICAL ||
                         App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_ACTIVATED_INVALID_PRODUCT_KEY)
                {
                    this.LicenseKeySupportButton.Visibility = Visibility.Visible;
                }
                else if (App.CheckLicense().CheckIssueState() == LicenseIssueState.OFFLINE_ACTIVATION_ISSUES_CAN_RESOLVE)
                {
                    this.ResolveByLoginToLicenseKeyButton.Visibility = Visibility.Visible;
                }
                else
                {
                    this.LicenseKeySupportButton.Visibility = Visibility.Visible;
                }

                if (this.RenewLicenseKeyButton.Visibility == Visibility.Visible || this.UpgradeLicenseKeyButton.Visibility == this.Visibility)
                {
                    // At most one of the refresh and retry-login panels is shown. The
                    // RDP-incompatible state gets retry login with the account email, and the
                    // other states get refresh.
                    this.RefreshActivationPanel.Visibility = this.RetryLoginPanel.Visibility = Visibility.Collapsed;
                    if (App.CheckLicense().CheckIssueState() == LicenseIssueState.PRODUCT_NOT_ACTIVATED_PRODUCT_KEY_RDP_INCOMPATIBLE)
                    {
                        this.RetryLoginText.Text = string.Format(Tx.T("_ACTIVATION_ISSUE_RETRY_LOGIN_TEXT_"), App.CheckLicense().AccountEmail);
                        this.RetryLoginPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.RefreshActivationPanel.Visibility = Visibility.Visible;
                    }

                    this.ResolveLicenseByUpgradePanel.Visibility = Visibility.Visible;
                }

                this.ResolveLicenseIssuePanel.Header = Tx.T(this.ResolveLicenseByUpgradePanel.Visibility == Visibility.Visible ? "Resolve license issue (no upgrade)" : "Resolve license issue:");
                this.ResolveLicenseIssuePanel.Visibility = Visibility.Visible;
            }
            else
            {
                this.ValidateActivationPanel.Visibility = Visibility.Visible;
            }

            this.LicenseIssueText.Visibility = this.Visibility;
            this.LicenseKeyIssuePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The suggestion to log in appears only for a non-refunded product key whose device limit
        /// can be resolved by email.
        /// </summary>
        private void UpdateKeysSuggestionsPanel()
        {
            if (App.CheckLicense().HasProductKey && App.CheckLicense().CanResolveDeviceLimitByEmail && !App.CheckLicense().IsProductKeyRefunded)
            {
                this.LicenseKeySuggestionText.Text = string.Format(Tx.T("_ACTIVATION_SUGGESTION_ASSOCIATE_ACCOUNT_"), App.CheckLicense().AccountEmail);
                this.LicenseKeySuggestionsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                this.LicenseKeySuggestionsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void Start30DaysTrialButton_Click(object sender, RoutedEventArgs e)
        {
            bool result = (await App.CheckLicense().TryAddTrialKey()).Value;

            if (result)
            {
                // Hidden immediately so the button cannot be pressed again before CheckLicense
                // re-evaluates.
                this.Start30DaysTrialButton.Visibility = Visibility.Collapsed;
                this.CheckLicense();
            }
        }

        private async void PurchaseKeyBtnOrMethod_Click(object sender, RoutedEventArgs e)
        {
            // The UI is refreshed only when the popup reports a successful activation.
            bool isActivatedFromPopup = (await App.CheckLicense().TryActivateForWindow(Window.GetWindow(this))).Value;
            if (isActivatedFromPopup)
            {
                this.CheckLicense();
            }
        }

        private async void ActivateByLoginToLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            await this.ActivatingProcess(this.ActivateByLoginToLicenseKeyLoadingIcon);
        }

        private async void ValidateActivationButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration of the online check so repeated clicks do not start
            // parallel checks.
            this.ValidateActivationButton.IsEnabled = false;
            this.ValidatingKeyIcon.Visibility = Visibility.Visible;
            _ = await App.CheckLicense().OnlineKeyCheckMaybe();
            this.ValidatingKeyIcon.Visibility = Visibility.Collapsed;
            this.ValidateActivationButton.IsEnabled = true;

            // The outcome is reported in one of three ways: active gives an info note, an
            // associated account gives a warning, and anything else shows the full issue text.
            if (App.CheckLicense().IsActive)
            {
                App.Notifications.NotifyInformation(Tx.T("Validation Successful"));
            }
            else if (App.CheckLicense().HasAssociatedAccount)
            {
                App.Notifications.NotifyWarning(Tx.T("Could not validate the activation key with the server"));
            }
            else
            {
                _ = App.Notifications.ShowMessage(CheckLicenseState.ActivationIssueDisplayString(App.CheckLicense()));
            }

            this.CheckLicense();
        }

        private void AddAnotherKeyButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShowAddLicenseDialog(true);
        }

        private async void ResolveByLoginToLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            await this.ActivatingProcess(this.ResolveByLoginToLicenseLoadingIcon);
        }

        private async void LoginToLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            await this.ActivatingProcess(this.LoginToLicenseLoadingIcon);
        }

        /// <summary>
        /// Shared by every login button, each passing its own loading icon. The whole control is
        /// disabled meanwhile. The icon is hidden only through the callback handed to
        /// ActivateUsingLoginCredentials, not here.
        /// </summary>
        private async Task ActivatingProcess(LoadingIcon loginLoadingAnimationControl)
        {
            this.IsEnabled = false;
            loginLoadingAnimationControl.Visibility = Visibility.Visible;
            bool isActivatedByLoginCredentials = await App.CheckLicense().ActivateUsingLoginCredentials(Window.GetWindow(this), BriroTix.Settings.Instance.Activation.LicenseKey, () => { loginLoadingAnimationControl.Visibility = Visibility.Collapsed; });

            this.IsEnabled = true;
            if (isActivatedByLoginCredentials)
            {
                this.CheckLicense();
            }
        }

        /// <summary>
        /// Only one key dialog exists at a time. A non-null mAddLicenseDialog means it is open, and
        /// it is cleared in the Closed handler. The control stays disabled until the dialog closes.
        /// The validator may be null.
        /// </summary>
        private void ShowAddLicenseDialog(bool canActivateInPopup, Func<string, bool> checkIfProductKeyIsValid = null)
        {
            if (this.mAddLicenseDialog != null)
            {
                return;
            }

            this.mAddLicenseDialog = new LicenseKeyPopup()
            {
                Owner = this.mWindow,
            };

            this.mAddLicenseDialog.SetCanActivateInPopup(canActivateInPopup);
            this.mAddLicenseDialog.SetCheckIfLicenseIsValidFunc(checkIfProductKeyIsValid);
            // The dialog's update callback is marshalled onto this control's dispatcher before
            // activation starts.
            this.mAddLicenseDialog.SetUpdateLicenseUI(() => this.Dispatcher.InvokeAsync(async () => await this.AddLicenseDialogControl_UpdateLicenseEvent()));

            this.mAddLicenseDialog.Closed += this.AddLicenseDialogControl_DialogClosedEvent;

            this.IsEnabled = false;
            this.mAddLicenseDialog.Show();
        }

        private async Task AddLicenseDialogControl_UpdateLicenseEvent()
        {
            // The choice between the two paths depends only on whether a product key exists. Each
            // path shows a different loading icon.
            if (App.CheckLicense().HasProductKey)
            {
                await this.ActivatingProcess(this.LoginToLicenseLoadingIcon);
            }
            else
            {
                await this.ActivatingProcess(this.ResolveByLoginToLicenseLoadingIcon);
            }
        }

        private void AddLicenseDialogControl_DialogClosedEvent(object sender, EventArgs args)
        {
            // Clearing the field lets the next click open a new dialog.
            this.mAddLicenseDialog = null;
            this.IsEnabled = true;
            this.CheckLicense();
        }

        private void UsingAnotherLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            // The validator returns true, after showing the already-in-use message, when the
            // entered key equals the stored key. It returns false otherwise.
            this.ShowAddLicenseDialog(true, (licenseKey) =>
            {
                if (licenseKey == BriroTix.Settings.Instance.Activation.LicenseKey)
                {
                    _ = App.Notifications.ShowMessage(Tx.T("_CHANGE_LICENSE_FAILED_ALREADY_IN_USE_"));
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// With a license key, removal goes through PayedLicenseKeyRefund. Without one, only the
        /// associated account is removed, and that always counts as success. The UI is refreshed
        /// before the result is announced.
        /// </summary>
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            bool isRemoveLicenseKeySuccessful = false;
            if (App.CheckLicense().HasLicenseKey)
            {
                isRemoveLicenseKeySuccessful = (await App.CheckLicense().PayedLicenseKeyRefund()).Value;
            }
            else
            {
                App.CheckLicense().RemoveAssociatedAccount();
                isRemoveLicenseKeySuccessful = true;
            }

            this.CheckLicense();

            if (isRemoveLicenseKeySuccessful)
            {
                App.Notifications.SuccessResult(Tx.T("License key successfully removed"));
            }
        }

        /// <summary>
        /// The Yes click only shows progress. Deactivation itself runs when the dialog closes with
        /// a Yes choice.
        /// </summary>
        private void DeActivateKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.mRemoveLicenseDialog != null)
            {
                return;
            }

            this.mRemoveLicenseDialog = new TwoChoicePopup()
            {
                Message =
                {
                    Text = Tx.T("_ARE_YOU_SURE_YOU_WANT_TO_DEACTIVATE_THE_PROGRAM_"),
                },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            this.mRemoveLicenseDialog.SetYesButtonBehavior(this.RemoveLicenseDialog_YesButtonClick);
            this.mRemoveLicenseDialog.Closed += this.RemoveLicenseDialog_DialogClosedEvent;

            this.IsEnabled = false;
            this.mRemoveLicenseDialog.Show();
        }

        private void RemoveLicenseDialog_YesButtonClick(object sender, EventArgs args)
        {
            this.DeActivateKeyButton.IsEnabled = false;
            this.DeactivateLoadingIcon.Visibility = Visibility.Visible;
        }

        private async void RemoveLicenseDialog_DialogClosedEvent(object sender, EventArgs args)
        {
            // A null or false choice skips deactivation.
            if (this.mRemoveLicenseDialog.IsYesChoice == true)
            {
                _ = (await App.CheckLicense().KeyActivationToggle(false)).Value;

                this.DeActivateKeyButton.IsEnabled = true;
                this.DeactivateLoadingIcon.Visibility = Visibility.Collapsed;
                this.CheckLicense();
            }

            // The field is cleared only after the await, so the button's early return blocks a
            // second dialog while deactivation is still running.
            this.mRemoveLicenseDialog = null;
            this.IsEnabled = true;
        }

        private void ResetKeyUsageButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.mResetUseCountDialog != null)
            {
                return;
            }

            this.mResetUseCountDialog = new TwoChoicePopup()
            {
                Message =
                {
                    Text = Tx.T("_RESET_ACTIVATION_KEY_DIALOG_MESSAGE_"),
                },
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            this.mResetUseCountDialog.SetYesButtonBehavior(this.ResetUseCountDialog_YesButtonClick);
            this.mResetUseCountDialog.Closed += this.ResetUseCountDialog_DialogClosedEvent;

            this.IsEnabled = false;
            this.mResetUseCountDialog.Show();
        }

        private void ResetUseCountDialog_YesButtonClick(object sender, EventArgs args)
        {
            this.ResetKeyUsageButton.IsEnabled = false;
            this.ResetKeyUsageLoadingIcon.Visibility = Visibility.Visible;
            // FinishedResetKeyUsage is passed as onFail, which ResetKeyUsageReset runs on both
            // success and failure, so the button is restored in either case.
            this.ResetKeyUsageReset(null, this.FinishedResetKeyUsage);
        }

        private void FinishedResetKeyUsage()
        {
            this.ResetKeyUsageButton.IsEnabled = true;
            this.ResetKeyUsageLoadingIcon.Visibility = Visibility.Collapsed;
        }

        private void ResetUseCountDialog_DialogClosedEvent(object sender, EventArgs args)
        {
            this.mResetUseCountDialog = null;
            this.IsEnabled = true;
        }

        /// <summary>
        /// onFail acts as a completion callback and runs after both outcomes. On success it runs
        /// after onSuccess.
        /// </summary>
        private void ResetKeyUsageReset(Action onSuccess = null, Action onFail = null)
        {
            App.CheckLicense().ResetProductKeyUsageCount(BriroTix.Settings.Instance.Activation.LicenseKey, () =>
            {
                App.Notifications.NotifyInformation(Tx.T("_KEY_RESET_SUCCESS_NOTIFICATION_"));
                onSuccess?.Invoke();
                onFail?.Invoke();
            }, (errorMessage) =>
            {
                _ = App.Notifications.ShowMessage(string.Format(Tx.T("Failed to reset the usage count of the activation key. Reason:"), errorMessage));
                onFail?.Invoke();
            });
        }

        private void ResetKeyAndActivateButton_Click(object sender, RoutedEventArgs e)
        {
            this.ResetKeyUseAndActivateButton.IsEnabled = false;
            this.ResetKeyAndActivateLoadingIcon.Visibility = Visibility.Visible;
            // On success, activation is started first and the button is re-enabled afterwards. On
            // failure, only the button is re-enabled.
            this.ResetKeyUsageReset(this.SuccessfullyResetUseCountThenActivate, this.FinishedForceReset);
        }

        private void SuccessfullyResetUseCountThenActivate()
        {
            // Refreshes the panel only through the activation's success callback.
            App.CheckLicense().ActivateLicenseKey(BriroTix.Settings.Instance.Activation.LicenseKey, true, () => this.CheckLicense(), null);
        }

        private void FinishedForceReset()
        {
            this.ResetKeyUseAndActivateButton.IsEnabled = true;
            this.ResetKeyAndActivateLoadingIcon.Visibility = Visibility.Collapsed;
        }

        private void LicenseKeySupportButton_Click(object sender, RoutedEventArgs e)
        {
            _ = Process.Start("https://vendor.example/contact/");
        }

        private void DownloadOlderVersion_Click(object sender, RoutedEventArgs e)
        {
            _ = Process.Start("https://github.com/vendor-example/app-example/releases");
        }

        private void UpgradeLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            this.ResolveByKeyUpgradeRedirect();
        }

        private void RenewLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            this.ResolveByKeyUpgradeRedirect();
        }

        /// <summary>
        /// Upgrade and Renew share this redirect, which carries the stored key in the query.
        /// </summary>
        private void ResolveByKeyUpgradeRedirect()
        {
            _ = Process.Start("https://vendor.example/upgrade-license?license-key=" + BriroTix.Settings.Instance.Activation.LicenseKey);
        }

        private async void RefreshActivationButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is re-enabled whatever the sync result. The panel is rebuilt only when
            // the sync reports a change.
            this.RefreshActivationButton.IsEnabled = false;
            this.RefreshActivationLoadingIcon.Visibility = Visibility.Visible;
            bool isLicenseSync = await App.CheckLicense().SyncLicenseStatus();
            this.Dispatcher.Invoke(() =>
            {
                this.RefreshActivationButton.IsEnabled = true;

                this.RefreshActivationLoadingIcon.Visibility = Visibility.Collapsed;
                if (isLicenseSync)
                {
                    this.CheckLicense();
                }
                else
                {
                    App.Notifications.NotifyInformation(Tx.T("No license changes detected"));
                }
            });
        }

        private async void RetryLoginButton_Click(object sender, RoutedEventArgs e)
        {
            await this.ActivatingProcess(this.ReTryLoginLoadingIcon);
        }

        /// <summary>
        /// Opens the online purchase page. The store purchase goes through
        /// PurchaseKeyBtnOrMethod_Click instead.
        /// </summary>
        private void PurchaseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            _ = Process.Start("https://vendor.example/purchase/");
        }
    }
}
