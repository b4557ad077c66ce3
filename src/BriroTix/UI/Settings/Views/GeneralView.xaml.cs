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
            this.StartWithWindowsCheckbox.IsOn = S3.YA.i4P().w49U();

            // Unless b49L holds, the admin switch stays collapsed and off. Its IsOn is still
            // passed to t498 when start with Windows is toggled.
            if (S3.YA.i4P().b49L())
            {
                this.RunAsAdminCheckBox.Visibility = Visibility.Visible;
                this.RunAsAdminCheckBox.IsOn = BriroTix.Settings.mqb().General.IsRunAsAdmin;
            }

            switch (BriroTix.Settings.mqb().General.Language)
            {
                case BriroTix.Settings.kqy.LanguageType.Chinese:
                    this.ChineseBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Japanese:
                    this.JapaneseBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Korean:
                    this.KoreanBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.German:
                    this.GermanBoxItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Portuguese:
                    this.PortugueseItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.French:
                    this.FrenchItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Italian:
                    this.ItalianItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Swedish:
                    this.SwedishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Turkish:
                    this.TurkishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Polish:
                    this.PolishItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Russian:
                    this.RussianItem.IsSelected = true;
                    break;

                case BriroTix.Settings.kqy.LanguageType.Ukrainian:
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
            if (S3.YA.i4P().t498(this.StartWithWindowsCheckbox.IsOn, this.RunAsAdminCheckBox.IsOn) == false)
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
            if (S3.YA.i4P().a49M() && S3.YA.i4P().w49U() && S3.YA.i4P().t498(true, this.RunAsAdminCheckBox.IsOn) == false)
            {
                this.handlersEnabled = false;
                this.RunAsAdminCheckBox.IsOn = !this.RunAsAdminCheckBox.IsOn;
                this.handlersEnabled = true;
            }
            else
            {
                // Reached when the startup entry was not rewritten or was rewritten successfully.
                BriroTix.Settings.mqb().General.IsRunAsAdmin = this.RunAsAdminCheckBox.IsOn;
                // A choice made here turns off AskForRunAsAdmin.
                BriroTix.Settings.mqb().General.AskForRunAsAdmin = false;

                S3.YA.K45().jWD(Unclassified.TxLib.Tx.T("Please restart BriroTix in order for the changes to take effect"),
                                                      "BriroTix");
            }
        }

        private void UpdateCreditsVisibility()
        {
            // Credits show for every language except English.
            this.TranslationCreditsPanel.Visibility = (BriroTix.Settings.mqb().General.Language == BriroTix.Settings.kqy.LanguageType.English) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each language handler stores the language with Au, refreshes the credits panel, then
        /// notifies n4m only when it is not null.
        /// </summary>
        private void ChangeLanguageToEnglish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.English, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToChinese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Chinese, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToJapanese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Japanese, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToKo(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Korean, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToGe(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.German, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToFrench(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.French, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToItalian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Italian, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToSwedish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Swedish, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToPortuguese(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Portuguese, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToTurkish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Turkish, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.R4DC(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage));
        }

        private void ChangeLanguageToPolish(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Polish, true);
            this.UpdateCreditsVisibility();
            // Polish, Russian and Ukrainian send the same UpdateLanguage message through I4Di with
            // false rather than through R4DC.
            S3.YA.n4m()?.I4Di(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage), false);
        }

        private void ChangeLanguageToRussian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Russian, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.I4Di(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage), false);
        }

        private void ChangeLanguageToUkrainian(object a, RoutedEventArgs b)
        { if (this.handlersEnabled == false) return;
            S3.YA.J4W().Au(BriroTix.Settings.kqy.LanguageType.Ukrainian, true);
            this.UpdateCreditsVisibility();
            S3.YA.n4m()?.I4Di(new d4sM.N4s6(d4sM.k4Io.UpdateLanguage), false);
        }

        private void OpenTranslationDiscussionLink(object a, RoutedEventArgs b)
        {
            Process.Start("https://discussions.example/translations");
        }
    }
}
