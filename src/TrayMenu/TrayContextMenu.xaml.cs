using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using EyC;
using x4Aw;


namespace TrayMenu
{
    public partial class TrayContextMenu : Window
    {
        /// <summary>
        /// Zero-size, borderless window with no taskbar entry; it exists only to host the tray
        /// context menu and must be shown before the menu can open.
        /// </summary>
        private static readonly R4AV Log = new R4AV("UW63J");
        private nint windowHandle;



        public TrayContextMenu()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Clears every language check. A language item added to the XAML must be added here too,
        /// or two items can show checked at once.
        /// </summary>
        private void UncheckAllLanguages()
        {
            EnglishItem.IsChecked = RussianItem.IsChecked = UkrainianItem.IsChecked = PolishItem.IsChecked = TurkishItem.IsChecked
                = SwedishItem.IsChecked = ItalianItem.IsChecked = FrenchItem.IsChecked = PortugueseItem.IsChecked = KoreanItem.IsChecked
                = JapaneseItem.IsChecked = ChineseItem.IsChecked = GermanItem.IsChecked = false;
        }


        /// <summary>
        /// Opens the menu, then refreshes item states. On any failure it logs and forces the menu
        /// closed so a half-updated menu is not left open.
        /// </summary>
        public void ShowMenu()
        {
            try
            {
                // Activate first so this window has focus when the menu opens.
                Activate();
                ProgramTryContextMenu.IsOpen = true;
                // States are re-read on every open, so settings changed elsewhere appear here.
                RefreshItems();
            }
            catch (Exception ex)
            {
                Log.w43Z(ex);
                ProgramTryContextMenu.IsOpen = false;
            }
        }


        private void RefreshItems()
        {
            // The not-activated entry is hidden whenever v4G().h49K() is true.
            NotActivatedItem.Visibility = S3.YA.v4G().h49K() ? Visibility.Collapsed : Visibility.Visible;
            StartWithWindowsItem.IsChecked = S3.YA.i4P().w49U();
            DisableToolBarMenuItem.IsChecked = !BriroTix.Settings.mqb().ToolBar.Enabled;
            // Anchors show checked only when h49K() is true and the anchor setting is on.
            EnableAnchorsCheckbox.IsChecked = S3.YA.v4G().h49K() && BriroTix.Settings.mqb().Features.Anchor.Enabled;
            // Clear all checks first. A language with no case below leaves no item checked.
            UncheckAllLanguages();

            switch (BriroTix.Settings.mqb().General.Language)
            {
            case BriroTix.Settings.kqy.LanguageType.English:
                EnglishItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Chinese:
                ChineseItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Japanese:
                JapaneseItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Korean:
                KoreanItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.German:
                GermanItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Portuguese:
                PortugueseItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.French:
                FrenchItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Italian:
                ItalianItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Swedish:
                SwedishItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Turkish:
                TurkishItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Polish:
                PolishItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Russian:
                RussianItem.IsChecked = true;
                break;

            case BriroTix.Settings.kqy.LanguageType.Ukrainian:
                UkrainianItem.IsChecked = true;
                break;
            }
        }


        /// <summary>
        /// The handle exists only once the window is loaded, so it is stored and passed to x47H
        /// here.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) => L47R.K47g.x47H(windowHandle = new WindowInteropHelper(this).Handle);


        private void OnExitClick(object sender, RoutedEventArgs e) => S3.YA.J4W().cC(false, true);


        private void OnWindowAction1Click(object sender, RoutedEventArgs e) => y4eq.d4ee.s4qb();


        private void OnWindowAction2Click(object sender, RoutedEventArgs e) => y4eq.d4ee.v4qt();


        private void OnWindowAction3Click(object sender, RoutedEventArgs e) => y4eq.d4ee.y4qE();


        private void OnWindowAction4Click(object sender, RoutedEventArgs e) => y4eq.d4ee.A4qs();


        private void OnExclusionsClick(object sender, RoutedEventArgs e) => S3.YA.J4W().lF(uaT.gal.ExclusionsView);


        private void OnToolBarSettingsClick(object sender, RoutedEventArgs e) => S3.YA.J4W().lF(uaT.gal.ToolBarView);


        private void OnBehaviorClick(object sender, RoutedEventArgs e) => S3.YA.J4W().lF(uaT.gal.BehaviorView);


        private void OnStartWithWindowsClick(object sender, RoutedEventArgs e)
        {
            // t498 gets the inverse of the current w49U() state. The check mark changes only when
            // t498 returns true.
            if (S3.YA.i4P().t498(!S3.YA.i4P().w49U(), BriroTix.Settings.mqb().General.IsRunAsAdmin))
            {
                StartWithWindowsItem.IsChecked = S3.YA.i4P().w49U();
            }
        }


        private void OnDisableToolBarClick(object sender, RoutedEventArgs e)
        {
            // Flip the setting first. The branch below and the check mark both read the new value.
            BriroTix.Settings.mqb().ToolBar.Enabled = !BriroTix.Settings.mqb().ToolBar.Enabled;

            if (BriroTix.Settings.mqb().ToolBar.Enabled)
            {
                y4eq.d4ee.g4em(false, true);
            }
            else
            {
                y4eq.d4ee.f4eF(true, true);
            }

            // The item is worded "Disable", so its check is the inverse of Enabled.
            DisableToolBarMenuItem.IsChecked = !BriroTix.Settings.mqb().ToolBar.Enabled;
        }


        /// <summary>
        /// Unchecks everything before checking the chosen item, so exactly one language ends
        /// checked.
        /// </summary>
        private void SelectLanguage(ref MenuItem item, BriroTix.Settings.kqy.LanguageType languageType)
        {
            UncheckAllLanguages();
            S3.YA.J4W().Au(languageType, true);
            item.IsChecked = true;
        }


        private void OnEnglishClick(object sender, RoutedEventArgs e) => SelectLanguage(ref EnglishItem, BriroTix.Settings.kqy.LanguageType.English);


        private void OnChineseClick(object sender, RoutedEventArgs e) => SelectLanguage(ref ChineseItem, BriroTix.Settings.kqy.LanguageType.Chinese);


        private void OnJapaneseClick(object sender, RoutedEventArgs e) => SelectLanguage(ref JapaneseItem, BriroTix.Settings.kqy.LanguageType.Japanese);


        private void OnKoreanClick(object sender, RoutedEventArgs e) => SelectLanguage(ref KoreanItem, BriroTix.Settings.kqy.LanguageType.Korean);


        private void OnGermanClick(object sender, RoutedEventArgs e) => SelectLanguage(ref GermanItem, BriroTix.Settings.kqy.LanguageType.German);


        private void OnFrenchClick(object sender, RoutedEventArgs e) => SelectLanguage(ref FrenchItem, BriroTix.Settings.kqy.LanguageType.French);


        private void OnItalianClick(object sender, RoutedEventArgs e) => SelectLanguage(ref ItalianItem, BriroTix.Settings.kqy.LanguageType.Italian);


        private void OnSwedishClick(object sender, RoutedEventArgs e) => SelectLanguage(ref SwedishItem, BriroTix.Settings.kqy.LanguageType.Swedish);


        private void OnPortugueseClick(object sender, RoutedEventArgs e) => SelectLanguage(ref PortugueseItem, BriroTix.Settings.kqy.LanguageType.Portuguese);


        private void OnTurkishClick(object sender, RoutedEventArgs e) => SelectLanguage(ref TurkishItem, BriroTix.Settings.kqy.LanguageType.Turkish);


        private void OnPolishClick(object sender, RoutedEventArgs e) => SelectLanguage(ref PolishItem, BriroTix.Settings.kqy.LanguageType.Polish);


        private void OnRussianClick(object sender, RoutedEventArgs e) => SelectLanguage(ref RussianItem, BriroTix.Settings.kqy.LanguageType.Russian);


        private void OnUkrainianClick(object sender, RoutedEventArgs e) => SelectLanguage(ref UkrainianItem, BriroTix.Settings.kqy.LanguageType.Ukrainian);


        private void OnNotActivatedClick(object sender, RoutedEventArgs e) => S3.YA.J4W().hm(true);


        private void OnEnableAnchorsClick(object sender, RoutedEventArgs e)
        {
            // The item is checkable, so WPF has already toggled IsChecked before Click. checkedVal
            // is the requested new state.
            bool checkedVal = EnableAnchorsCheckbox.IsChecked;

            // Turning anchors on while h49K() is false calls Byb and returns without saving the
            // setting.
            if (checkedVal && !S3.YA.v4G().h49K())
            {
                syp.Ry5.Byb();
                return;
            }

            EnableAnchorsCheckbox.IsChecked = checkedVal;
            BriroTix.Settings.mqb().Features.Anchor.Enabled = checkedVal;

            // Enabling calls I4qe(true, true). Disabling calls w4q4().
            if (checkedVal)
            {
                y4eq.d4ee.I4qe(true, true);
            }
            else
            {
                y4eq.d4ee.w4q4();
            }
        }


        /// <summary>
        /// Opens the translation page through the shell, so the default browser handles it.
        /// </summary>
        private void OnTranslateHelpClick(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://community.example/discussions/323") { UseShellExecute = true });
    } // TrayContextMenu
} // TrayMenu
