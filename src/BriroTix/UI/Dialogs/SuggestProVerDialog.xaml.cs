using System.Windows;
using F4WO;
using S3;
using AppSettings = BriroTix.Settings;
using Process = System.Diagnostics.Process;

namespace BriroTix.UI.Dialogs
{
    public partial class SuggestProVerDialog : SourceChord.FluentWPF.AcrylicWindow
    {
        #region Constructor

        public SuggestProVerDialog()
        {
            YA.J4W().jr(false);

            this.InitializeComponent();

            this.LicenseButtonsControl.uGv(this);

            // The box shows the inverse of ShowSuggestProVerDialog: checked means the dialog is
            // not suggested again.
            this.DontShowCheckBox.IsChecked = !(AppSettings.mqb().Activation.ShowSuggestProVerDialog);

            // Setting IsChecked to true above raises Checked, which runs through
            // checkBoxGuard.j4Wg before f4Wc is called here.
            this.checkBoxGuard.f4Wc();
        }
        #endregion

        #region Event Handlers

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e)
            => checkBoxGuard.j4Wg(delegate
            {
                AppSettings.mqb().Activation.ShowSuggestProVerDialog = true;
            });

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e)
            => checkBoxGuard.j4Wg(delegate
            {
                AppSettings.mqb().Activation.ShowSuggestProVerDialog = false;
            });

        private void PurchaseLink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => Process.Start("https://www.vendor-site.example/purchase/");

        /// <summary>
        /// Closes the dialog when the condition of the branch chosen by A49q holds; otherwise it
        /// stays open.
        /// </summary>
        private void LicenseButtonsControl_UpdateLicenseControlsEvent(object sender, System.EventArgs e)
        {
            if (YA.v4G().A49q())
            {
                if (YA.v4G().h49e() && YA.v4G().M494() && (!YA.v4G().A49Z() || YA.v4G().S49g()))
                {
                    this.Close();
                }
            }
            else
            {
                if (YA.v4G().h49K())
                {
                    this.Close();
                }
            }
        }

        #endregion


        private readonly k4WZ checkBoxGuard = new k4WZ();

    }
}
