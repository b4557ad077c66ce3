/*
 * Code-behind for a tips page. When the page loads, it reads the anchor settings into its combo
 * boxes and toggle. After that, it writes each user change straight back to the settings and calls
 * the window manager to apply it. The isLoaded flag keeps handlers from saving while OnLoaded is
 * still selecting items, because selecting raises the same events. The close and minimize pickers
 * appear only when right and middle click already split those two actions, and their handlers keep
 * the two clicks from sharing one action. Preview images and the Off/On borders follow the current
 * selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TipsPages
{
    public partial class AnchorsTipsPage : Page
    {
        /// <summary>
        /// This is false until OnLoaded finishes and false again after unload. Every change handler
        /// returns early while it is false, so selections made by code during loading are never
        /// saved as user choices.
        /// </summary>
        bool isLoaded;

        public AnchorsTipsPage()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Otherwise the panel stays collapsed, so a click setup without both actions is never
            // rewritten by this page.
            if (HasCloseAndMinimizeClicks())
            {
                SelectClickOptions();
                CloseMinimizeTips.Visibility = Visibility.Visible;
            }

            LoadTaskbarOption();
            LoadAnchorOptions();
            
            isLoaded = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
        }

        private void SelectClickOptions()
        {
            SelectCloseOption();
            SelectMinimizeOption();
        }

        private void SelectCloseOption()
        {
            // Right click is checked first and wins if both clicks close. If neither click closes,
            // no item is selected.
            if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow)
            {
                CloseRightClickOption.IsSelected = true;
            }
            else if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow)
            {
                CloseMiddleClickOption.IsSelected = true;
            }
        }

        private void SelectMinimizeOption()
        {
            if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
            {
                MinimizeRightClickOption.IsSelected = true;
            }
            else if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
            {
                MinimizeMiddleClickOption.IsSelected = true;
            }
        }

        /// <summary>
        /// Moves close to the chosen click, and if the other click also closed, gives that one
        /// minimize. Example: right = Minimize, middle = Close, user picks Right: right becomes
        /// Close and middle becomes Minimize.
        /// </summary>
        private void CloseOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) return;

            if (CloseRightClickOption.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow)
                {
                    BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                }
            }
            else if (CloseMiddleClickOption.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow)
                {
                    BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                }
            }

            // Reselects the minimize picker from the updated settings. If that changes its
            // selection, MinimizeOptionChanged runs, writes the same values again and reselects
            // the close picker.
            SelectMinimizeOption();
        }

        /// <summary>
        /// Mirrors CloseOptionChanged: the other click takes close if it also minimized.
        /// </summary>
        private void MinimizeOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) return;

            if (MinimizeRightClickOption.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
                {
                    BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
                }
            }
            else if (MinimizeMiddleClickOption.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
                if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow)
                {
                    BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
                }
            }

            SelectCloseOption();
        }

        /// <summary>
        /// Each click holds one operation, so true means one click closes and the other minimizes.
        /// </summary>
        private static bool HasCloseAndMinimizeClicks()
        {
            return (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow ||
                    BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) &&
                    (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow ||
                    BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow);
        }

        private void LoadTaskbarOption()
        {
            SelectTaskbarOption();
            UpdateTaskbarPreview();
        }

        private void SelectTaskbarOption()
        {
            if (BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown)
            {
                HideTaskbarYesClickOption.IsSelected = true;
            }
            else
            {
                HideTaskbarNoClickOption.IsSelected = true;
            }
        }
        
        /// <summary>
        /// The preview follows the selected item, not the setting; during OnLoaded the item was
        /// just chosen from the setting, so the two agree.
        /// </summary>
        private void UpdateTaskbarPreview()
        {
            string str;
            if (HideTaskbarYesClickOption.IsSelected)
            {
                str = "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_optimize_taskbar_on.png";
            }
            else
            {
                str = "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_optimize_taskbar_off.png";
            }

            AnchorOptimizeTaskbarPreview.Background = new ImageBrush()
            {
                Stretch = Stretch.Fill,
                ImageSource = new BitmapImage(new System.Uri(str, System.UriKind.Absolute))
            };
        }

        private void HideTaskbarOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) return;

            // The setting takes the Yes item's state, so any other selection saves false.
            BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown = HideTaskbarYesClickOption.IsSelected;

            UpdateTaskbarPreview();

            // Unlike the anchor handlers below, this one saves and applies without asking
            // CanLeaveUnsavedConfig.
            if (BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown)
                WindowManagement.WindowManager.ReregisterWindowSubscription();
            else
                WindowManagement.WindowManager.ApplyPanelChange();
        }

        private void LoadAnchorOptions()
        {
            // Values 1 to 10 select the matching item. 0 and any other value, including negatives
            // or anything above ten, show Unlimited.
            switch (BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount)
            {
                case 1:
                    MaximumAnchorsAmountCombobox.SelectedItem = OneAnchors;
                    break;
                case 2:
                    MaximumAnchorsAmountCombobox.SelectedItem = TwoAnchors;
                    break;
                case 3:
                    MaximumAnchorsAmountCombobox.SelectedItem = ThreeAnchors;
                    break;
                case 4:
                    MaximumAnchorsAmountCombobox.SelectedItem = FourAnchors;
                    break;
                case 5:
                    MaximumAnchorsAmountCombobox.SelectedItem = FiveAnchors;
                    break;
                case 6:
                    MaximumAnchorsAmountCombobox.SelectedItem = SixAnchors;
                    break;
                case 7:
                    MaximumAnchorsAmountCombobox.SelectedItem = SevenAnchors;
                    break;
                case 8:
                    MaximumAnchorsAmountCombobox.SelectedItem = EightAnchors;
                    break;
                case 9:
                    MaximumAnchorsAmountCombobox.SelectedItem = NineAnchors;
                    break;
                case 10:
                    MaximumAnchorsAmountCombobox.SelectedItem = TenAnchors;
                    break;
                default:
                    MaximumAnchorsAmountCombobox.SelectedItem = UnlimitedAnchors;
                    break;
            }

            // Any Toggled event raised by this assignment finds isLoaded still false, so nothing
            // is saved.
            AnchorAutoMove.IsOn = BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove;
            // A PreferredLocation outside these three leaves no item selected, and the preview
            // then shows the center image.
            switch (BriroTix.Settings.Instance.Features.Anchor.PreferredLocation)
            {
                case Locations.PreferredSide.None:
                    AnchorNoneScreenItem.IsSelected = true;
                    break;
                case Locations.PreferredSide.Left:
                    AnchorLeftScreenItem.IsSelected = true;
                    break;
                case Locations.PreferredSide.Right:
                    AnchorRightScreenItem.IsSelected = true;
                    break;
            }

            // Called directly because the handlers that also refresh these return early while
            // isLoaded is false.
            UpdateLocationPreview();
            UpdateAutoMoveIndicator();
        }

        private void MaximumAnchorsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) return;
            // When CanLeaveUnsavedConfig(true) returns false, the new selection stays visible but
            // the count is not stored, so the combo box and the setting differ until the page
            // loads again.
            if (!AppCore.ShellApplication.GetAppInstance().CanLeaveUnsavedConfig(true)) return;

            if (UnlimitedAnchors.IsSelected)
            {
                // 0 is the value that LoadAnchorOptions shows as Unlimited.
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 0;
            }
            else if (OneAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 1;
            }
            else if (TwoAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 2;
            }
            else if (ThreeAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 3;
            }
            else if (FourAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 4;
            }
            else if (FiveAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 5;
            }
            else if (SixAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 6;
            }
            else if (SevenAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 7;
            }
            else if (EightAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 8;
            }
            else if (NineAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 9;
            }
            else if (TenAnchors.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 10;
            }
        }

        private void AutoMoveToggled(object sender, RoutedEventArgs e)
        {
            if (!isLoaded) return;

            // The Off/On borders follow the switch before the unsaved-config check, so they show
            // the new state even when the setting is not saved.
            UpdateAutoMoveIndicator();

            if (!AppCore.ShellApplication.GetAppInstance().CanLeaveUnsavedConfig(true)) return;

            BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;

            // With no anchored windows only the setting changes; otherwise the anchor icons are
            // updated or reset to match it.
            if (!WindowManagement.WindowManager.HasAnchoredWindows())
                return;

            if (BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove)
            {
                WindowManagement.WindowManager.UpdateAnchorIcons();
            }
            else
            {
                WindowManagement.WindowManager.ResetAnchorIcons();
            }
        }

        /// <summary>
        /// Outlines the active label with the page's Foreground brush and clears the other label's
        /// border brush.
        /// </summary>
        private void UpdateAutoMoveIndicator()
        {
            if (AnchorAutoMove.IsOn)
            {
                OffVsOnOption_On_AutoMove.BorderBrush = Foreground;
                OffVsOnOption_Off_AutoMove.BorderBrush = null;
            }
            else
            {
                OffVsOnOption_On_AutoMove.BorderBrush = null;
                OffVsOnOption_Off_AutoMove.BorderBrush = Foreground;
            }
        }

        private void PreferredLocationChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) return;

            // As with the auto-move indicator, the preview follows the selection even when the
            // unsaved-config check then blocks saving.
            UpdateLocationPreview();

            if (!AppCore.ShellApplication.GetAppInstance().CanLeaveUnsavedConfig(true)) return;

            if (AnchorNoneScreenItem.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = Locations.PreferredSide.None;
            }
            else if (AnchorLeftScreenItem.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = Locations.PreferredSide.Left;
            }
            else if (AnchorRightScreenItem.IsSelected)
            {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = Locations.PreferredSide.Right;
            }

            // Existing anchors are reset only when some window is anchored, and only after the new
            // side is stored.
            if (!WindowManagement.WindowManager.HasAnchoredWindows())
                return;

            WindowManagement.WindowManager.ResetAnchors();
        }

        /// <summary>
        /// None, and no selection at all, both use the center image.
        /// </summary>
        private void UpdateLocationPreview()
        {
            string str;
            if (AnchorLeftScreenItem.IsSelected)
            {
                str = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_left_side.png";
            }
            else if (AnchorRightScreenItem.IsSelected)
            {
                str = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_right_side.png";
            }
            else
            {
                str = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_center_side.png";
            }

            AnchorPreferredLocationPreview.Background = new ImageBrush()
            {
                Stretch = Stretch.Fill,
                ImageSource = new BitmapImage(new System.Uri(str, System.UriKind.Absolute))
            };
        }
    }
}
