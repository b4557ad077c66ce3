/*
 * Hosts the tray context menu in an invisible zero-size window and turns each command into a call
 * on the application shell, the window manager or the settings object. ShowTrayMenu opens the menu
 * and then RefreshMenuState rebuilds its changing parts: the trial or activation line, the
 * start-up, toolbar and anchor checks, and one checked language. All language clicks go through
 * SelectLanguage, which clears every language check before marking the chosen one. The toolbar and
 * anchor toggles store the new value in settings before calling the window manager. Anchors can be
 * switched on only after activation has been refreshed and confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AppCore;
using Views;
using BriroTix;
using Platform;
using WindowManagement;

namespace TrayUi
{
    public partial class TrayContextMenuWindow : Window
    {
        public TrayContextMenuWindow() => InitializeComponent();

        /// <summary>
        /// Clears all fourteen language items through one chained assignment.
        /// </summary>
        private void UncheckAllLanguages()
        {
            RussianItem.IsChecked = UkrainianItem.IsChecked = PolishItem.IsChecked = TurkishItem.IsChecked = SwedishItem.IsChecked = ItalianItem.IsChecked = FrenchItem.IsChecked = PortugueseItem.IsChecked = GermanItem.IsChecked = KoreanItem.IsChecked = JapaneseItem.IsChecked = TrChineseItem.IsChecked = ChineseItem.IsChecked = EnglishItem.IsChecked = false;
        }

        public void ShowTrayMenu()
        {
            try
            {
                ShellApplication.GetAppInstance().SetDefinedLanguage(false);
                // The host window is activated before the menu opens, so the menu is shown from a
                // foreground window.
                Activate();
                this.ProgramTryContextMenu.IsOpen = true;
                // The state refresh runs after IsOpen is set, so the items update while the menu
                // is showing.
                this.RefreshMenuState();
            }
            catch (Exception ex)
            {
                // Any failure is logged as fatal and the menu is closed rather than left partly
                // built.
                Log.FatalException(ex);
                this.ProgramTryContextMenu.IsOpen = false;
            }
        }

        private void RefreshMenuState()
        {
            if (ShellApplication.GetActivationManager().IsTimeBasedTrialActive())
            {
                // Remaining minutes are rounded up, with a null time treated as zero; 90.2 minutes
                // shows as 91.
                int num = (int)Math.Ceiling(ShellApplication.GetActivationManager().GetRemainingTrialTime()?.TotalMinutes ?? 0);
                // Zero or negative results are shown as 1, so the line never reads 0 minutes.
                if (num < 1)
                {
                    num = 1;
                }

                // The localized text's {0} placeholder receives the minute count.
                NotActivatedItem.Header = Unclassified.TxLib.Tx.T("_TRAY_TIME_BASED_TRIAL_ACTIVE_").Replace("{0}", num.ToString());
                NotActivatedItem.Foreground = Brushes.DarkOrange;
                NotActivatedItem.Visibility = Visibility.Visible;
            }
            else if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                NotActivatedItem.Header = Unclassified.TxLib.Tx.T("Not Activated");
                NotActivatedItem.Foreground = Brushes.Red;
                NotActivatedItem.Visibility = Visibility.Visible;
            }
            else
            {
                // When activated, the status line is collapsed and takes no space.
                NotActivatedItem.Visibility = Visibility.Collapsed;
            }

            StartWithWindowsItem.IsChecked = ShellApplication.GetAppManager().StartsWithWindows();
            DisableToolBarMenuItem.IsChecked = !Settings.Instance.ToolBar.Enabled;

            // The anchor item is checked only with activation, even when the setting is on.
            EnableAnchorsCheckbox.IsChecked = ShellApplication.GetActivationManager().IsTopmost() && Settings.Instance.Features.Anchor.Enabled;

            // Clearing first means a language value without a matching case leaves no item
            // checked.
            UncheckAllLanguages();
            switch (Settings.Instance.General.Language)
            {
                case Settings.GeneralType.LanguageType.English:
                    EnglishItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Chinese:
                    ChineseItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.ChineseTraditional:
                    TrChineseItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Japanese:
                    JapaneseItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Korean:
                    KoreanItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.German:
                    GermanItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Portuguese:
                    PortugueseItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.French:
                    FrenchItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Italian:
                    ItalianItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Swedish:
                    SwedishItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Turkish:
                    TurkishItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Polish:
                    PolishItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Russian:
                    RussianItem.IsChecked = true;
                    break;
                case Settings.GeneralType.LanguageType.Ukrainian:
                    UkrainianItem.IsChecked = true;
                    break;
            }
        }

        private void OnLoaded(
            object sender,
            RoutedEventArgs e)
        {
            // The handle is read on Loaded, once the native window exists, and the tool-window
            // style is applied to it.
            windowHandle = new WindowInteropHelper(this).Handle;
            WindowNative.SetToolWindowStyle(windowHandle);
        }

        private void OnExitClick(
            object sender,
            RoutedEventArgs e)
        {
            ShellApplication.GetAppInstance().ExitProgram2(false, true);
        }

        private void OnUntopAllClick(
            object sender,
            RoutedEventArgs e)
        {
            // The five bulk commands each call one window-manager method and keep no state here.
            WindowManagement.WindowManager.UntopAllWindows();
        }

        private void OnUnshrinkAllClick(
            object sender,
            RoutedEventArgs e)
        {
            WindowManagement.WindowManager.UnshrinkAllWindows();
        }

        private void OnMinimizeAllClick(
            object sender,
            RoutedEventArgs e)
        {
            WindowManagement.WindowManager.MinimizeAllWindows();
        }

        private void OnMinimizeShrunkClick(
            object sender,
            RoutedEventArgs e)
        {
            WindowManagement.WindowManager.MinimizeAllShrunkWindows();
        }

        private void OnMinimizePipClick(
            object sender,
            RoutedEventArgs e)
        {
            WindowManagement.WindowManager.MinimizePipWindows();
        }

        private void OnExclusionsClick(
            object sender,
            RoutedEventArgs e)
        {
            // Exclusions, About and Settings open the same settings window at different views.
            ShellApplication.GetAppInstance().ShowSettings(WindowView.ExclusionsView);
        }

        private void OnAboutClick(
            object sender,
            RoutedEventArgs e)
        {
            ShellApplication.GetAppInstance().ShowSettings(WindowView.About);
        }

        private void OnSettingsClick(
            object sender,
            RoutedEventArgs e)
        {
            ShellApplication.GetAppInstance().ShowSettings(WindowView.General);
        }

        private void OnStartWithWindowsClick(
            object sender,
            RoutedEventArgs e)
        {
            // Asks the app manager to flip the start-up state, passing the run-as-admin setting;
            // the check is changed only when that call returns true.
            if (ShellApplication.GetAppManager().SetStartWithWindows(!ShellApplication.GetAppManager().StartsWithWindows(), Settings.Instance.General.IsRunAsAdmin))
            {
                StartWithWindowsItem.IsChecked = ShellApplication.GetAppManager().StartsWithWindows();
            }
        }

        private void OnDisableToolBarClick(
            object sender,
            RoutedEventArgs e)
        {
            // The setting is flipped first, so it already holds the new value when EnableToolbar
            // or DisableToolbar runs.
            Settings.Instance.ToolBar.Enabled = !Settings.Instance.ToolBar.Enabled;
            if (Settings.Instance.ToolBar.Enabled)
            {
                WindowManager.EnableToolbar(false, true);
            }
            else
            {
                WindowManager.DisableToolbar(true, true);
            }

            // The check mirrors the disabled state, the inverse of ToolBar.Enabled.
            DisableToolBarMenuItem.IsChecked = !Settings.Instance.ToolBar.Enabled;
        }

        /// <summary>
        /// Clears every language check, applies the language and then checks the given item, so
        /// only one item stays checked.
        /// </summary>
        private void SelectLanguage(
            ref MenuItem item,
            Settings.GeneralType.LanguageType language)
        {
            UncheckAllLanguages();
            ShellApplication.GetAppInstance().SetLanguage(language, true);
            item.IsChecked = true;
        }

        /// <summary>
        /// Each language handler passes its own item and language value to SelectLanguage.
        /// </summary>
        private void OnEnglishClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref EnglishItem, Settings.GeneralType.LanguageType.English);
        }

        private void OnChineseClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref ChineseItem, Settings.GeneralType.LanguageType.Chinese);
        }

        private void OnTraditionalChineseClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref TrChineseItem, Settings.GeneralType.LanguageType.ChineseTraditional);
        }

        private void OnJapaneseClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref JapaneseItem, Settings.GeneralType.LanguageType.Japanese);
        }

        private void OnKoreanClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref KoreanItem, Settings.GeneralType.LanguageType.Korean);
        }

        private void OnGermanClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref GermanItem, Settings.GeneralType.LanguageType.German);
        }

        private void OnFrenchClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref FrenchItem, Settings.GeneralType.LanguageType.French);
        }

        private void OnItalianClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref ItalianItem, Settings.GeneralType.LanguageType.Italian);
        }

        private void OnSwedishClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref SwedishItem, Settings.GeneralType.LanguageType.Swedish);
        }

        private void OnPortugueseClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref PortugueseItem, Settings.GeneralType.LanguageType.Portuguese);
        }

        private void OnTurkishClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref TurkishItem, Settings.GeneralType.LanguageType.Turkish);
        }

        private void OnPolishClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref PolishItem, Settings.GeneralType.LanguageType.Polish);
        }

        private void OnRussianClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref RussianItem, Settings.GeneralType.LanguageType.Russian);
        }

        private void OnUkrainianClick(
            object sender,
            RoutedEventArgs e)
        {
            SelectLanguage(ref UkrainianItem, Settings.GeneralType.LanguageType.Ukrainian);
        }

        private void OnNotActivatedClick(
            object sender,
            RoutedEventArgs e)
        {
            // The status line opens the upgrade view whether it shows the trial or the
            // not-activated text.
            ShellApplication.GetAppInstance().ShowProUpgrade(true);
        }

        private void OnEnableAnchorsClick(
            object sender,
            RoutedEventArgs e)
        {
            // Because the item is checkable, WPF has already toggled IsChecked before Click fires,
            // so this reads the requested new state.
            var newValue = EnableAnchorsCheckbox.IsChecked;
            if (newValue)
            {
                // Activation is refreshed before it is tested; on failure the upgrade dialog is
                // shown and neither the setting nor the window manager is changed.
                ShellApplication.GetActivationManager().RefreshActivation();
                if (!ShellApplication.GetActivationManager().IsTopmost())
                {
                    ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
                    return;
                }
            }
            EnableAnchorsCheckbox.IsChecked = newValue;
            // The setting is stored before the window manager call below.
            Settings.Instance.Features.Anchor.Enabled = newValue;

            if (newValue)
            {
                WindowManager.EnableAnchors(true);
            }
            else
            {
                WindowManager.DisableAnchors();
            }
        }

        private void OnHelpTranslateClick(
            object sender,
            RoutedEventArgs e)
        {
            // Opens the translation discussion page through the shell's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://community.example/discussions/323") { UseShellExecute = true });
        }
        /// <summary>
        /// Assigned in OnLoaded.
        /// </summary>
        private nint windowHandle;

        private static readonly Logging.AppLogger Log = new("UW63J");
    }
}
