/*
 * Setup wizard window that lists its eight pages in display order and guards closing. Global input
 * hooks are disabled while the wizard is loaded or active, and deactivation and closing turn them
 * back on. Closing an unfinished wizard is cancelled and replaced by a confirmation dialog. The
 * dialog's answer decides whether the wizard shows again, and then forces a real close. After
 * closing, if any window is anchored, a one-shot timer shows the tips window four seconds later.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AppCore;
using WindowManagement;
using TipsWindows;
using BriroTix;
using BriroTix.UI.Settings.Views;
using Wizard;
using WizardWelcome;
using Translator = Unclassified.TxLib.Tx;

namespace SettingsWizard
{
    public class SettingsWizardWindow : WizardWindow
    {
        /// <summary>
        /// Static, so every wizard instance shares it; it is created in the Closed handler and
        /// cleared after its first tick.
        /// </summary>
        private static DispatcherTimer? messageTimer;

        /// <summary>
        /// Non-null while the confirmation dialog is open, so repeated close attempts don't stack
        /// more dialogs.
        /// </summary>
        private ConfirmDialogs.ConfirmDialog? confirmYesNoAllWindow;

        /// <summary>
        /// Set just before the dialog's callback calls Close, so the re-entered OnClosing lets the
        /// close go through instead of cancelling it again.
        /// </summary>
        private bool forceCloseWizard;

        public SettingsWizardWindow() : base(Translator.T("BriroTix Wizard"), null)
        {
            GetPages().Add(new WizardWelcomeView(this));
            GetPages().Add(new BriroTix.UI.Settings.Views.GettingStartedViews.SetTopView());
            GetPages().Add(new BriroTix.PipView());
            GetPages().Add(new BriroTix.UI.Settings.Views.GettingStartedViews.OpacityView());
            GetPages().Add(new BriroTix.Views.GettingStartedViews.AnchorsView());
            GetPages().Add(new BriroTix.UI.Settings.Views.GettingStartedViews.DarkModeView());
            GetPages().Add(new ToolBarView(ScrollViewer, ContentFrame, null));
            GetPages().Add(new BriroTix.UI.Settings.Views.GettingStartedViews.MoreView());
            UpdateNavigationButtons();

            Width = 825;
            Closing += OnClosing;

            Closed += (_, _) =>
            {
                ShellApplication.EnableInputHooks(true);

                if (!WindowManager.HasAnchoredWindows())
                    return;

                messageTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(4d)
                };
                messageTimer.Tick += (o, _) =>
                {
                    TipsWindow.ShowIfEnabled();

                    // Use only once after Settings wizard closes
                    ((DispatcherTimer)o!).Stop();
                    if (ReferenceEquals(messageTimer, o))
                        messageTimer = null;
                };
                messageTimer.Start();
            };
            Loaded += (_, _) => ShellApplication.DisableInputHooks();
            Activated += (_, _) => ShellApplication.DisableInputHooks();
            Deactivated += (_, _) => ShellApplication.EnableInputHooks(false);
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // close anyway
            if (forceCloseWizard)
                return;

            if (GetFinished())
            {
                Settings.Instance.General.ShowSettingsWizard = false;
                return;
            }

            // cancel close event
            e.Cancel = true;

            // overlay message is already displayed
            if (confirmYesNoAllWindow != null)
                return;

            confirmYesNoAllWindow = new ConfirmDialogs.ConfirmDialog { Owner = this };
            confirmYesNoAllWindow.Message.Text = Translator.T("_ARE_YOU_SURE_CLOSE_SETTINGS_WIZARD_MESSAGE_");
            confirmYesNoAllWindow.DontShowCheckBox.Content = Translator.T("Dont show me this wizard again");
            confirmYesNoAllWindow.DontShowCheckBox.Visibility = Visibility.Visible;
            confirmYesNoAllWindow.DontShowCheckBox.IsChecked = true;
            confirmYesNoAllWindow.Closed += (_, _) => confirmYesNoAllWindow = null;
            confirmYesNoAllWindow.YesButtonClicked += (_, _) =>
            {
                // The setting becomes the inverse of the dialog's result option, and the wizard is
                // marked finished only when that turns the wizard off for later runs.
                Settings.Instance.General.ShowSettingsWizard = !confirmYesNoAllWindow.IsDontShowChecked();
                if (!Settings.Instance.General.ShowSettingsWizard)
                    SetFinished(true);

                forceCloseWizard = true;
                Close();
            };

            confirmYesNoAllWindow.Show();
            return;
        }
    }
}
