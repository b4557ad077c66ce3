using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Settings.WizardViews;

/// <summary>
/// Interaction logic for WizardWelcomeView.xaml
/// </summary>
public partial class WizardWelcomeView : Page
{
    /// <summary>
    /// Null with the parameterless constructor, but the import handlers reach NextButton through
    /// it.
    /// </summary>
    private readonly SettingsWizardWindow _wizardWindow;

    public WizardWelcomeView()
    {
        InitializeComponent();
    }

    public WizardWelcomeView(SettingsWizardWindow wizardWindow) : this() {
        this._wizardWindow = wizardWindow;
    }

    /// <summary>
    /// Hides the welcome text and the Next button during an import; Hidden keeps the button's
    /// layout space. Only failure restores them.
    /// </summary>
    private void ImportSettingsButtonControl_OnImportingSettings(object sender, System.EventArgs e)
    {
        this.WelcomeTextB.Visibility = Visibility.Collapsed;
        this._wizardWindow.NextButton.Visibility = Visibility.Hidden;
    }

    private void ImportSettingsButtonControl_OnImportSettingsFailed(object sender, System.EventArgs e)
    {
        this.WelcomeTextB.Visibility = Visibility.Visible;
        this._wizardWindow.NextButton.Visibility = Visibility.Visible;
    }

    
}
