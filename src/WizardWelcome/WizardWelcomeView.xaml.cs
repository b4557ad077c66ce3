/*
 * Wizard welcome page that hides its welcome text and the owning wizard's Next button while
 * settings are being imported, and shows both again if the import fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wizard;

namespace WizardWelcome
{
    /// <summary>
    /// Interaction logic for WizardWelcomeView.xaml
    /// </summary>
    public partial class WizardWelcomeView : Page
    {
        /// <summary>
        /// Set only by the constructor that takes the wizard; the parameterless constructor leaves
        /// it null.
        /// </summary>
        private readonly WizardWindow? settingsWizard;
        public WizardWelcomeView()
        {
            InitializeComponent();
        }

        public WizardWelcomeView(WizardWindow settingsWizard) : this()
        {
            this.settingsWizard = settingsWizard;
        }

        private void ImportSettingsButtonControl_OnImportingSettings(object sender, EventArgs e)
        {
            WelcomeTextB.Visibility = Visibility.Collapsed;
            settingsWizard!.NextButton.Visibility = Visibility.Hidden;
        }

        private void ImportSettingsButtonControl_OnImportSettingsFailed(object sender, EventArgs e)
        {
            WelcomeTextB.Visibility = Visibility.Visible;
            settingsWizard!.NextButton.Visibility = Visibility.Visible;
        }
    }
}
