using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SourceChord.FluentWPF;
using Views;
using Unclassified.TxLib;
using AppSettings = BriroTix.Settings;

namespace ConfirmDialogs
{
    /// <summary>
    /// Simple Yes / No dialog that can be shown for an arbitrary question.
    /// </summary>
    public partial class ConfirmDialog : AcrylicWindow
    {
        // invoked when the Yes button has been clicked
        public event EventHandler YesButtonClicked;

        // invoked when the No button has been clicked
        public event EventHandler NoButtonClicked;

        /// <summary>
        /// Gets whether the "don't show again" check box was checked.
        /// </summary>
        public bool IsDontShowChecked() => this.dontShowAgain;

        private void SetDontShowAgain(bool value)
        {
            this.dontShowAgain = value;
        }

        /// <summary>
        /// Gets whether the Yes button has been clicked.
        /// </summary>
        public bool IsConfirmed() => this.yesPressed;

        private void SetYesPressed(bool value)
        {
            this.yesPressed = value;
        }

        /// <summary>
        /// Gets whether the No button has been clicked.
        /// </summary>
        public bool GetNoPressed() => this.noPressed;

        private void SetNoPressed(bool value)
        {
            this.noPressed = value;
        }

        /// <summary>
        /// Gets a value that determines whether the window should be closed after either
        /// the Yes or No button has been clicked (true), or that the window should
        /// stay open after the user clicked a button (false).
        /// </summary>
        public bool GetCloseOnButtonClick() => 
            this.closeOnButtonClick;

        /// <summary>
        /// Sets a value that determines whether the window should be closed after either
        /// the Yes or No button has been clicked (true), or that the window should
        /// stay open after the user clicked a button (false).
        /// </summary>
        public void SetCloseOnButtonClick(bool value)
        {
            this.closeOnButtonClick = value;
        }

        public Func<ConfirmDialog, Task> GetYesAction() => 
            this.yesAction;

        public void SetYesAction(Func<ConfirmDialog, Task> value)
        {
            this.yesAction = value;
        }

        // flags for the "don't show again" check box and the clicked buttons
        private bool dontShowAgain, yesPressed, noPressed;

        // determines whether the window closes after a button has been clicked
        private bool closeOnButtonClick = true;

        // awaited when the Yes button has been clicked
        private Func<ConfirmDialog, Task> yesAction;

        private static ConfirmDialog proOnlyDialog;
        private static ConfirmDialog opacityDialog;
        private static bool opacityQuestionAsked;

        public ConfirmDialog()
        {
            AppCore.ShellApplication.GetAppInstance().SetDefinedLanguage(false);
            this.InitializeComponent();
        }

        /// <summary>
        /// Decides the final flag on close: a hidden box counts as false even if checked,
        /// overriding what the check box handlers set.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) => 
            this.SetDontShowAgain(this.DontShowCheckBox.Visibility == Visibility.Visible && this.DontShowCheckBox.IsChecked == true);

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => base.DragMove();

        /// <summary>
        /// Order matters: yesAction is awaited before YesButtonClicked fires and before closing.
        /// The window is disabled meanwhile so further clicks are ignored; if yesAction throws, the
        /// lines after it do not run.
        /// </summary>
        private async void YesButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetYesPressed(true);
            if (this.yesAction != null)
            {
                this.IsEnabled = false;
                await this.yesAction(this);
                this.IsEnabled = true;
            }
            EventHandler eventHandler = this.YesButtonClicked;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
            // Off for CreateDifferentComputerDialog, which leaves closing to its actions.
            if (this.GetCloseOnButtonClick())
            {
                this.Close();
            }
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetNoPressed(true);
            EventHandler eventHandler = this.NoButtonClicked;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
            if (this.GetCloseOnButtonClick())
            {
                this.Close();
            }
        }

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e) => this.SetDontShowAgain(true);

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e) => this.SetDontShowAgain(false);

        /// <summary>
        /// Syncs the flag with a box state preset by a factory before the window loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) => this.SetDontShowAgain(this.DontShowCheckBox.IsChecked == true);

        public static void ShowProOnlyDialog()
        {
            // Only one pro-only dialog at a time; the field is cleared on Closed.
            if (proOnlyDialog != null) return;

            ActionQueue.QueueManager.EnsureRunInUiThread(delegate
            {
                proOnlyDialog = new ConfirmDialog { Message = { Text = Tx.T("_THIS_OPTION_IS_ONLY_IN_PRO_VER__ASK_ACTIVATE_OR_30_DAYS_TRIAL_") } };
                proOnlyDialog.YesButtonClicked += delegate
                {
                    AppCore.ShellApplication.GetAppInstance().ShowSettings(WindowView.LicenseView);
                };
                proOnlyDialog.Closed += delegate
                {
                    proOnlyDialog = null;
                };
                proOnlyDialog.Show();
            }, "N30SI", false, DispatcherPriority.ApplicationIdle);
        }

        public static ConfirmDialog CreateRunAsAdminDialog(Action<bool, bool> callback)
        {
            ConfirmDialog dialog = new ConfirmDialog { Message = { Text = Tx.T("_ASK_RUN_AS_ADMIN_DIALOG_") } };
            dialog.DontShowCheckBox.Visibility = Visibility.Visible;
            dialog.YesButtonClicked += delegate
            {
                // The second argument is true when the box is unchecked at the moment the button
                // is clicked.
                callback(true, dialog.DontShowCheckBox.IsChecked == false);
            };
            dialog.NoButtonClicked += delegate
            {
                callback(false, dialog.DontShowCheckBox.IsChecked == false);
            };
            return dialog;
        }

        public static ConfirmDialog CreateDifferentComputerDialog(Func<ConfirmDialog, Task> yesAction, Action<ConfirmDialog> noAction)
        {
            ConfirmDialog dialog = new ConfirmDialog { Message = { Text = Tx.T("_THIS_COMPUTER_DIFFERENT__ASK_PURCHASE_TEXT_") } };
            dialog.SetYesAction(yesAction);
            // The window stays open after either button; both actions receive the dialog instance.
            dialog.SetCloseOnButtonClick(false);
            dialog.NoButtonClicked += async delegate
            {
                noAction(dialog);
            };
            return dialog;
        }

        public static ConfirmDialog CreateLoginNeededDialog() =>
          new ConfirmDialog
          {
              Message =
            {
              Text = (Tx.T("_ACTIVATION_ISSUE_LOGIN_NEEDED_ASK_LOGIN_"))
            }
          };

        public static ConfirmDialog CreateStartWithWindowsDialog()
        {
            ConfirmDialog dialog = new ConfirmDialog { Message = { Text = Tx.T("Would you like BriroTix to start with Windows") } };
            dialog.DontShowCheckBox.Visibility = Visibility.Visible;
            // Pre-checked, so closing without touching the box makes IsDontShowChecked() return
            // true.
            dialog.DontShowCheckBox.IsChecked = true;
            return dialog;
        }

        public static async Task<bool> ConfirmLowOpacityAsync(byte level255, Window windowOwner)
        {
            bool result;
            // Scales 0..255 to a truncated percentage: 7 gives 2.7, stored as 2; 255 gives 100.
            int num = (int)((double) level255 / (double) byte.MaxValue * 100.0);
            int num2 = AppSettings.FeaturesType.OpacityModeType.DefaultOpacityStep;
            // At or above the HTM threshold no question is asked.
            if (num >= num2)
            {
                result = true;
            }
            else if (!AppSettings.Instance.General.AskOpacityTooLow)
            {
                result = true;
            }
            else
            {
                // While the question is open, other calls return false at once instead of waiting.
                if (opacityDialog != null)
                {
                    result = false;
                }
                else
                {
                    // Once asked, later low values pass without asking for the rest of the
                    // process, whatever the answer was, since the flag is static and never reset.
                    if (opacityQuestionAsked)
                    {
                        result = true;
                    }
                    else
                    {
                        ConfirmDialog dialog = new ConfirmDialog { Message = { Text = Tx.T("_ASK_OPACITY_BELOW_3_PREC_") } };
                        dialog.DontShowCheckBox.Visibility = Visibility.Visible;
                        dialog.DontShowCheckBox.IsChecked = true;
                        dialog.Owner = windowOwner;
                        opacityDialog = dialog;
                        await Wpf.Helpers.WpfHelpers.ShowPopupAsync(opacityDialog);
                        opacityQuestionAsked = true;
                        // A checked box turns the setting off, so the check above returns true
                        // without asking.
                        AppSettings.Instance.General.AskOpacityTooLow = !opacityDialog.IsDontShowChecked();
                        // Closing the window without pressing Yes gives false.
                        bool result2 = opacityDialog.IsConfirmed();
                        // The result is read before the field is cleared; clearing ends the early
                        // false return above.
                        opacityDialog = null;
                        result = result2;
                    }
                }
            }
            return result;
        }
                
    }
}
