/*
 * Builds the anchors tips wizard (four pages, six with the shortcut tips) and keeps at most one open through a static instance.
 * Closing the window while GetFinished() returns false turns ShowAnchorsTips off, so ShowIfEnabled
 * will not open it again.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Wizard;
using Translator = Unclassified.TxLib.Tx;

namespace TipsWindows
{
    public class TipsWindow : WizardWindow
    {
        private static TipsWindow instance;

        public TipsWindow() :
            base(Translator.T("BriroTix Tips"), null)
        {
            Width = MinWidth = 830;
            Height = 770;

            GetPages().Add(new TipsPages.AnchorsTipsPage());
            if (ShouldShowShortcutTips())
            {
                GetPages().Add(new BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views.AnchorsMinimizeShortcutTipView());
                GetPages().Add(new BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views.AnchorsCloseShortcutTipView());
            }
            GetPages().Add(new AnchorsDragTips.AnchorsDragTipsPage());
            GetPages().Add(new AnchorsEnableTips.AnchorsEnableTipsPage());
            GetPages().Add(new AnchorsTipsFinish.AnchorsTipsFinishPage());

            UpdateNavigationButtons();

            Closing += this.OnTipsClosing;
        }

        private void OnTipsClosing(object sender, CancelEventArgs e)
        {
            if (!GetFinished())
                BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
        }

        /// <summary>
        /// For example, right = minimize and middle = close shows the pages. Right = minimize alone
        /// does not.
        /// </summary>
        private static bool ShouldShowShortcutTips()
        {
            var anchor = BriroTix.Settings.Instance.Features.Anchor;
            return (anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow || anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) &&
                   (anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow || anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow);
        }

        public static void ShowIfEnabled()
        {
            if (!BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips) return;
            OpenTips();
        }

        public static void OpenTips()
        {
            if (instance != null) return;

            instance = new TipsWindow();
            // Clearing the field on Closing lets a later OpenTips call create a fresh window;
            // while one is open, further calls do nothing.
            instance.Closing += (sender, args) => instance = null;
            instance.Show();
        }
    }
}
