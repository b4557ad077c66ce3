namespace BriroTix.UI.Settings.Views;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ModernWpf.Controls;
using Unclassified.TxLib;
using Wp;

/// <summary>
/// Interaction logic for GeneralView.xaml
/// </summary>
public partial class GeneralView : System.Windows.Controls.Page
{
    #region Fields

    /// <summary>
    /// Stays false until the constructor has applied the saved state, so setting IsOn or IsSelected
    /// there doesn't run the handlers. The handlers also clear it briefly while reverting a switch.
    /// </summary>
    private bool isEventCheck;
    private bool isTryToFindWritableLocation;

	private SettingsWindow window;

    public GeneralView()
    {
        this.InitializeComponent();

        this.StartWithWindowsCheckbox.IsOn = WpApp.MainWindow().IsStartupEnabled();

        // The run-as-admin switch is shown and loaded only in store builds. Otherwise it stays
        // collapsed and off, and that off value is still passed to ChangeStartupSettings.
        if (WpApp.MainWindow().IsStoreBuild())
        {
            this.RunAsAdminCheckBox.Visibility = Visibility.Visible;
            this.RunAsAdminCheckBox.IsOn = BriroTix.Settings.Instance().General.IsRunAsAdmin;
        }

		switch (BriroTix.Settings.Instance().General.Language)
		{
			case BriroTix.Settings.GeneralSection.LanguageType.Chinese:
                this.ChineseBoxItem.IsSelected = true;
				break;

			case BriroTix.Settings.GeneralSection.LanguageType.Korean:
                this.KoreanBoxItem.IsSelected = true;
				break;

			case BriroTix.Settings.GeneralSection.LanguageType.German:
                this.GermanBoxItem.IsSelected = true;
				break;

			case BriroTix.Settings.GeneralSection.LanguageType.Portuguese:
				this.PortugueseItem.IsSelected = true;
				break;

			case BriroTix.Settings.GeneralSection.LanguageType.French:
                this.FrenchItem.IsSelected = true;
				break;

			case BriroTix.Settings.GeneralSection.LanguageType.Italian:
                this.ItalianItem.IsSelected = true;
                break;

            case BriroTix.Settings.GeneralSection.LanguageType.Swedish:
                this.SwedishItem.IsSelected = true;
                break;

            // Any language without its own item, English included, selects English.
            default:
                this.EnglishBoxItem.IsSelected = true;
				break;
		}

        // Must come after the initial selections, or loading the page would rewrite the startup
        // entry and reapply the saved language.
        this.isEventCheck = true;
    }

    #endregion

    #region Event Handlers

    private void StartWithWindowsCheckbox_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        // A failed change flips the switch back so it matches the actual startup state.
        if (!WpApp.MainWindow().ChangeStartupSettings(this.StartWithWindowsCheckbox.IsOn, this.RunAsAdminCheckBox.IsOn))
        {
            // The revert runs with handling off, so it doesn't call ChangeStartupSettings again.
            this.isEventCheck = false;
            this.StartWithWindowsCheckbox.IsOn = !this.StartWithWindowsCheckbox.IsOn;
            this.isEventCheck = true;
        }
    }

    private void RunAsAdminCheckBox_OnToggled(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        // The startup entry is rewritten only when the process is elevated and startup is enabled.
        // If that rewrite fails, the switch is reverted and the setting is not saved.
        if (WpApp.MainWindow().IsProcessElevated() && WpApp.MainWindow().IsStartupEnabled() && !WpApp.MainWindow().ChangeStartupSettings(true, this.RunAsAdminCheckBox.IsOn))
        {
            this.isEventCheck = false;
            this.RunAsAdminCheckBox.IsOn = !this.RunAsAdminCheckBox.IsOn;
            this.isEventCheck = true;
            return;
        }

        BriroTix.Settings.Instance().General.IsRunAsAdmin = this.RunAsAdminCheckBox.IsOn;
        // An explicit choice here clears AskForRunAsAdmin.
        BriroTix.Settings.Instance().General.AskForRunAsAdmin = false;
        // The new setting takes effect only after a restart.
        WpApp.DialogWindow().ShowError(Tx.T("Please restart BriroTix in order for the changes to take effect"),
            "BriroTix", null, null, default(TimeSpan?));
    }

    private void EnglishBoxItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        // Every language handler does the same thing apart from the language value. The reload is
        // skipped when no settings window is returned.
        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.English, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void ChineseBoxItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.Chinese, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void KoreanBoxItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.Korean, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void GermanBoxItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.German, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void FrenchItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.French, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void ItalianItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.Italian, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void SwedishItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.Swedish, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }
    private void PortugueseItem_OnSelected(object sender, RoutedEventArgs e)
    {
        if (!this.isEventCheck)
        {
            return;
        }

        WpApp.Settings().ChangeLanguage(BriroTix.Settings.GeneralSection.LanguageType.Portuguese, true);
        WpApp.SettingsWindow()?.ReloadLocDependentContent(new LocContent.Scope(24));
    }

    private void ContributeTxt_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://community.example/discussions/323") { UseShellExecute = true });
    }



    #endregion
}
