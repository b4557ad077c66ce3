using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;

namespace BriroTix.UI.Wizards.AnchorsTipsWizard.Views
{
    public partial class AnchorsMinimizeShortcutTipView : Page
    {
        /// <summary>
        /// Guards the selection handler: the preselection in OnLoaded raises SelectionChanged and
        /// must not write settings.
        /// </summary>
        private bool isLoaded;

        public AnchorsMinimizeShortcutTipView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Right click wins when both buttons minimize; if neither does, no item is selected.
        /// </summary>
        private void OnLoaded(object a, System.Windows.RoutedEventArgs b)
        {
            if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
            {
                ((System.Windows.Controls.ListBoxItem)RightClickOption).IsSelected = true;
            }
            else if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
            {
                ((System.Windows.Controls.ListBoxItem)MiddleClickOption).IsSelected = true;
            }
            // Set only after preselection so that programmatic selection is ignored.
            isLoaded = true;
        }

        private void OnUnloaded(object a, System.Windows.RoutedEventArgs b)
        {
            // Cleared so a reload, such as navigating back, repeats the preselection without
            // writes.
            isLoaded = false;
        }

        private void OnShortcutSelectionChanged(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            if (!isLoaded)
                return;
            // Keeps minimize on one button only; the other falls back to CloseWindow solely if it
            // also minimized.
            if (((System.Windows.Controls.ListBoxItem)RightClickOption).IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
                    BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
            }
            else if (((System.Windows.Controls.ListBoxItem)MiddleClickOption).IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
                    BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
            }
        }
    }
}
