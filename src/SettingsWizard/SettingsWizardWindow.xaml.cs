using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using ein;
using GAi;
using BriroTix;
using BriroTix.UI.Settings.Views;
using Unclassified.TxLib;
using EyC;
using uaT;
using x4Aw;
using S3;
using y4eq;
using uNq;
using syp;


namespace SettingsWizard
{
    public class SettingsWizardWindow : AiR
    {
        private static DispatcherTimer delayTimer;
        private Ry5 confirmDialog;
        private bool closeConfirmed;


        public SettingsWizardWindow() : base(Tx.T("BriroTix Wizard"), null)
        {
            Kio().Add(new xam.IaF(this));
            Kio().Add(new mGx.wGP());
            Kio().Add(new n06.s09());
            Kio().Add(new D0R.b0g());
            Kio().Add(new XxL.nxU());
            Kio().Add(new XG2.UGY());
            Kio().Add(new ToolBarView(ScrollViewer, ContentFrame, null));
            Kio().Add(new l0T.N0l());

            oiN();

            Width = 825;

            Closing += HandleClosing;
            Closed += HandleClosed;
            // Loaded and Activated both call f8. Deactivated calls cd(false), and HandleClosed
            // calls cd(true).
            Loaded +=  (sender, args) => YA.f8();
            Activated += (sender, args) => YA.f8();
            Deactivated += (sender, args) => YA.cd(false);
        }


        /// <summary>
        /// When v4qC() is true, LNe.kNY runs once, 4 seconds after the window closes. The timer
        /// then stops itself.
        /// </summary>
        private static void HandleClosed(object sender, EventArgs e)
        {
            YA.cd(true);

            if (!d4ee.v4qC())
            {
                return;
            }

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            delayTimer = timer;
            timer.Tick += (o, args) => { LNe.kNY(); timer.Stop(); if (delayTimer == timer) { delayTimer = null; } };
            timer.Start();
        }


        /// <summary>
        /// A confirmed close passes straight through. If zi0() is true, the window closes without
        /// asking and the wizard is turned off. Otherwise the close is cancelled and a confirmation
        /// dialog is shown.
        /// </summary>
        private void HandleClosing(object sender, CancelEventArgs e)
        {
            if (closeConfirmed)
            {
                return;
            }

            if (zi0())
            {
                Settings.mqb().General.ShowSettingsWizard = false;
                return;
            }

            e.Cancel = true;

            // Further close attempts while the dialog is open do not open a second one.
            if (confirmDialog != null)
            {
                return;
            }

            confirmDialog = new Ry5 { Owner = this, Message = { Text = Tx.T("_ARE_YOU_SURE_CLOSE_SETTINGS_WIZARD_MESSAGE_") } };
            confirmDialog.DontShowCheckBox.Content = Tx.T("Dont show me this wizard again");
            confirmDialog.DontShowCheckBox.Visibility = Visibility.Visible;
            // Checked by default, so confirming without touching it turns the wizard off.
            confirmDialog.DontShowCheckBox.IsChecked = true;
            confirmDialog.Closed += OnConfirmDialogClosed;
            confirmDialog.syv(OnConfirmDialogConfirmed);
            confirmDialog.Show();
        }


        private void OnConfirmDialogClosed(object sender, EventArgs e) => confirmDialog = null;


        private void OnConfirmDialogConfirmed(object sender, EventArgs e)
        {
            // ShowSettingsWizard becomes the inverse of My6(). JiG(true) runs only when the wizard
            // ends up off.
            Settings.mqb().General.ShowSettingsWizard = !confirmDialog.My6();

            if (!Settings.mqb().General.ShowSettingsWizard)
            {
                JiG(true);
            }

            // Set before Close so HandleClosing lets this close through instead of cancelling it
            // again.
            closeConfirmed = true;
            Close();
        }
    } // SettingsWizardWindow
} // SettingsWizard
