using ModernWpf.Controls;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BriroTix;

namespace BriroTix.UI.Settings.Views
{
    public partial class GeneralView : System.Windows.Controls.Page
    {
        /// <summary>
        /// Stays false while the constructor loads the switches and the selected language item.
        /// Setting IsOn raises Toggled and setting IsSelected raises Selected, so without this
        /// flag, opening the page would rewrite the startup and language settings.
        /// </summary>
        private bool handlersEnabled = false;

        public GeneralView()
        {
            this.InitializeComponent();
            this.StartWithWindowsCheckbox.IsOn = AppCore.ShellApplication.GetAppManager().StartsWithWindows();

            // Unless b49L holds, the admin switch stays collapsed and off. Its IsOn is still
            // passed to t498 when start with Windows is toggled.
            if (AppCore.ShellApplication.GetAppManager().SupportsAutoUpdate())
            {
                this.RunAsAdminCheckBox.Visibility = Visibility.Visible;
                this.RunAsAdminCheckBox.IsOn = BriroTix.Settings.Instance.General.IsRunAsAdmin;
            }

            switch (BriroTix.Settings.Instance.General.Language)
            {
                case BriroTix.Settings.GeneralType.LanguageType.Chinese:
                    this.ChineseBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Japanese:
                    this.JapaneseBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Korean:
                    this.KoreanBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.German:
                    this.GermanBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Portuguese:
                    this.PortugueseItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.French:
                    this.FrenchItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Italian:
                    this.ItalianItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Swedish:
                    this.SwedishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Turkish:
                    this.TurkishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Polish:
                    this.PolishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Russian:
                    this.RussianItem.IsSelected = true;
                    break;

                case BriroTix.Settings.GeneralType.LanguageType.Ukrainian:
                    this.UkrainianItem.IsSelected = true;
                    break;

                // Any language without its own item, English included, selects English.
                default:
                    this.EnglishBoxItem.IsSelected = true;
                    break;
            }

            this.UpdateCreditsVisibility();

            // Enabled only after every control holds its stored state.
            this.handlersEnabled = true;
        }

        private void StartWithWindowsCheckbox_Toggled(object a, RoutedEventArgs b)
        {
            if (this.handlersEnabled == false) return;

            // When t498 reports failure, the switch is flipped back. Handlers are off during the
            // flip so the revert does not call t498 a second time.
            if (AppCore.ShellApplication.GetAppManager().SetStartWithWindows(this.StartWithWindowsCheckbox.IsOn, this.RunAsAdminCheckBox.IsOn) == false)
            {
                this.handlersEnabled = false;
                this.StartWithWindowsCheckbox.IsOn = !this.StartWithWindowsCheckbox.IsOn;
                this.handlersEnabled = true;
            }
        }

        private void RunAsAdminCheckBox_Toggled(object a, RoutedEventArgs b)
        {
            if (this.handlersEnabled == false) return;

            // t498 runs only when a49M and w49U both hold, and it gets true for start with Windows
            // plus the new admin state. If it fails, the switch reverts and nothing is saved.
            if (AppCore.ShellApplication.GetAppManager().IsInstalled() && AppCore.ShellApplication.GetAppManager().StartsWithWindows() && AppCore.ShellApplication.GetAppManager().SetStartWithWindows(true, this.RunAsAdminCheckBox.IsOn) == false)
            {
                this.handlersEnabled = false;
                this.RunAsAdminCheckBox.IsOn = !this.RunAsAdminCheckBox.IsOn;
                this.handlersEnabled = true;
            }
            else
            {
                // Reached when the startup entry was not rewritten or was rewritten successfully.
                BriroTix.Settings.Instance.General.IsRunAsAdmin = this.RunAsAdminCheckBox.IsOn;
                // A choice made here turns off AskForRunAsAdmin.
                BriroTix.Settings.Instance.General.AskForRunAsAdmin = false;

                AppCore.ShellApplication.GetNotifier().ShowInformation(Unclassified.TxLib.Tx.T("Please restart BriroTix in order for the changes to take effect"),
                                                      "BriroTix");
            }
        }

        private void UpdateCreditsVisibility()
        {
            // Credits show for every language except English.
            this.TranslationCreditsPanel.Visibility = (BriroTix.Settings.Instance.General.Language == BriroTix.Settings.GeneralType.LanguageType.English) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each language handler stores the language with Au, refreshes the credits panel, then
        /// notifies n4m only when it is not null.
        /// </summary>
        private void ChangeLanguageToEnglish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.English, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToChinese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Chinese, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToJapanese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Japanese, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToKo(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Korean, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToGe(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.German, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToFrench(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.French, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToItalian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Italian, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToSwedish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Swedish, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToPortuguese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Portuguese, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToTurkish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Turkish, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.QueueCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage));
        }

        private void ChangeLanguageToPolish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Polish, true);
            this.UpdateCreditsVisibility();
            // Polish, Russian and Ukrainian send the same UpdateLanguage message through I4Di with
            // false rather than through R4DC.
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage), false);
        }

        private void ChangeLanguageToRussian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Russian, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage), false);
        }

        private void ChangeLanguageToUkrainian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            AppCore.ShellApplication.GetAppInstance().SetLanguage(BriroTix.Settings.GeneralType.LanguageType.Ukrainian, true);
            this.UpdateCreditsVisibility();
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.UpdateLanguage), false);
        }

        private void OpenTranslationDiscussionLink(object a, RoutedEventArgs b)
        {
            Process.Start(new ProcessStartInfo("https://discussions.example/translations") { UseShellExecute = true });
        }
    }
}
