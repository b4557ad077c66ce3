/*
 * Loads every feature option from the shared settings into this page's switches, sliders, color
 * picker and combo boxes, then writes each user change back and asks WindowManager or the IPC
 * server to apply it at once. The constructor fills the controls while _inited is false, and the
 * guarded handlers return early until it turns true at the end, so loading does not echo back into
 * settings. Loaded and Unloaded attach a listener on the settings window that closes the anchor
 * configurations window whenever the settings window is activated. Without an unlocked trial or
 * pro version, premium controls are disabled and the PRO markers open the upgrade view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppCore;
using ConfirmDialogs;
using WindowManagement;
using Logging;
using ModernWpf.Controls;
using IpcMessages;
using Views;
using Wpf.Helpers;
using BriroTix.DataUnits;
using Capture;
using ScreenSide = Locations.PreferredSide;
using BriroTix.Ui.Settings.Views.Windows.FeaturesView;
using static BriroTix.Settings.FeaturesType.AnchorType;
using MessageBox = System.Windows.MessageBox;

namespace BriroTix.UI.Settings.Views {
    /// <summary>
    /// Interaction logic for FeaturesView.xaml
    /// </summary>
    public partial class FeaturesView : Page {
        private static readonly AppLogger Logger = new AppLogger("DVIKJ");
        /// <summary>
        /// Stays false while the constructor copies settings into the controls. Those assignments
        /// raise Toggled, ValueChanged and SelectionChanged, and without this flag the handlers
        /// would write the same values back and call the apply methods while the page is still
        /// being built. The opacity handler also clears it briefly, so it can put the slider back
        /// without opening the confirm dialog again.
        /// </summary>
        private bool _inited = false;
        /// <summary>
        /// Read by the ProVersionMarker style binding: Hidden for an unlocked trial or pro version,
        /// Visible otherwise. Hidden keeps each marker's layout space, so rows keep the same
        /// alignment either way. The value is computed on every read and this class raises no
        /// change notification, so the binding shows the state from when it was evaluated.
        /// </summary>
        public Visibility ProVersionMarkerVisibility => ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Hidden : Visibility.Visible;
        /// <summary>
        /// Order matters here. Premium controls are disabled first, so later checks such as
        /// ShowPreviewOnMouseHover.IsEnabled see the license state. Each slider's label helper runs
        /// right after its Value is set, because the guarded ValueChanged handler does not update
        /// the text yet.
        /// </summary>
        public FeaturesView() {
            InitializeComponent();
            WpfHelpers.SetLongToolTipDuration(AutomoveAlgorithmStackpanel);

            // 如果不是专业版/试用期，禁用某些功能
            if (!ShellApplication.GetActivationManager().IsTopmost()) {
                // Only IsEnabled changes here. The switches still receive their saved values
                // below, so a free user sees the stored state greyed out rather than reset.
                DisableTopMostWhenMaximizedSwitch.IsEnabled = false;
                EnableLivePreviewCheckbox.IsEnabled = false;
                ShowPreviewOnMouseHover.IsEnabled = false;
                DarkModeAvoidInvertingImagesColors.IsEnabled = false;
                ShrinkMouseHoverPreviewSizeLabel.IsEnabled = false;
                DarkModeKeepColors.IsEnabled = false;
                ShrinkHoverPreviewSizeSlider.IsEnabled = false;
                ShrinkHoverPreviewSizeSliderPercentageText.IsEnabled = false;
                ShrinkDefaultSize.IsEnabled = false;
                ShrinkDefaultSizeSlider.IsEnabled = false;
                ShrinkShowOriginalWindowCheckbox.IsEnabled = false;
                ShrinkEnableAutoPositionCheckbox.IsEnabled = false;
                ShrinkDefaultSizeSliderPercentageText.IsEnabled = false;
                ShrinkDefaultSizeSliderSliderDpText.IsEnabled = false;
                ShrinkBoxSizeForPreviewLabel.IsEnabled = false;
                ShrinkBoxSizeForPreviewSlider.IsEnabled = false;
                ShrinkBoxSizeForPreviewSliderPercentageText.IsEnabled = false;
                ShrinkBoxSizeForPreviewSliderDpText.IsEnabled = false;
                CropHideWhenApplyCheckbox.IsEnabled = false;
                EnableMouseInteractReadModeCheckbox.IsEnabled = false;
                MouseInteractConfigureAppsButton.IsEnabled = false;
                EnableTitleBarCheckbox.IsEnabled = false;
                AlwaysShowTitleBarCheckbox.IsEnabled = false;
                EnableSmartDragCheckbox.IsEnabled = false;
                KeepResizeRatioCheckbox.IsEnabled = false;
                AutoDisableWhenWindowDark.IsEnabled = false;
                GlassModeFilterImages.IsEnabled = false;
                GlassModeUseGpuAcceleration.IsEnabled = false;
                EnableMouseInteractCheckbox.IsEnabled = false;
                DefaultOpacityLevelSlider.IsEnabled = false;
                DefaultOpacityLevelSliderText.IsEnabled = false;

                // Anchor controls are locked the same way. This includes the configurations
                // button, so its window cannot be opened from this page without an unlocked
                // version.
                AnchorEnableByDefault.IsEnabled = false;
                AnchorsHideFromTaskbarWhenShown.IsEnabled = false;
                MaximumAnchorsAmountCombobox.IsEnabled = false;
                AnchorPreferredLocationCombobox.IsEnabled = false;
                AnchorAutoMoveAlgorithmCombobox.IsEnabled = false;
                AnchorShowHoverPreview.IsEnabled = false;
                AnchorAutoMove.IsEnabled = false;
                AnchorsVisibleConfigurationsButton.IsEnabled = false;
                AnchorRightClickCombo.IsEnabled = false;
                AnchorMiddleClickCombo.IsEnabled = false;
            }

            // Every control reads through BriroTix.Settings.Instance, and the handlers below write
            // through the same call. This page and the apply methods therefore read and write one
            // set of values.
            HighLightTopMostWinCheckbox.IsOn = BriroTix.Settings.Instance.Features.SetTop.HighLight;
            DisableTopMostWhenMaximizedSwitch.IsOn = BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized;
            SetTopShowNotificationCheckbox.IsOn = BriroTix.Settings.Instance.Features.SetTop.ShowToggledHotKeyNotification;
            // The stored highlight color is converted to a WPF color for the picker.
            // TopModeBorderColorPicker_OnColorChanged converts it back into the settings color
            // type.
            TopModeBorderColorPicker.SelectedColor = BriroTix.Settings.Instance.Features.SetTop.HighLightColor.AsWindowsMediaColor();
            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Instance.Features.SetTop.BorderThickness;
            // The label is filled here because SetTopDefaultBorderWidthSlider_OnValueChanged
            // returns before updating the text while _inited is false.
            OnSetTopBorderWidthSliderUpdated();

            CropHideWhenApplyCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.HideWindowWhenCropping;
            EnableSmartDragCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag;
            ShrinkDefaultSizeSlider.Value = BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize;
            // Fills the dp and percentage labels. A stored 105 shows 105dp and 100%.
            OnShrinkDefaultSizeSliderUpdated();
            EnableLivePreviewCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview;
            ShrinkShowOriginalWindowCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.ShowOriginalWindow;

            ShowPreviewOnMouseHover.IsOn = BriroTix.Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover;
            // Mirrors ShowPreviewOnMouseHover_OnToggled at startup: the hover preview size slider
            // and the maximum size slider are disabled when hover previews are off. The IsEnabled
            // check leaves out the free-user case, where both sliders were already disabled above.
            if (ShowPreviewOnMouseHover.IsEnabled && !ShowPreviewOnMouseHover.IsOn) {
                ShrinkHoverPreviewSizeSlider.IsEnabled = false;
                ShrinkBoxSizeForPreviewSlider.IsEnabled = false;
            }
            ShrinkEnableAutoPositionCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.AutoPosition;
            EnableMouseInteractReadModeCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.EnableInteractReadMode;
            ShrinkHoverPreviewSizeSlider.Value = BriroTix.Settings.Instance.Features.Shrink.ShrinkHoverPreviewSize;
            // Percentage is relative to 520, so a stored 260 shows 260dp and 50%.
            OnShrinkHoverPreviewSizeSliderUpdated();
            ShrinkBoxSizeForPreviewSlider.Value = BriroTix.Settings.Instance.Features.Shrink.MaximumSizeForHoverPreview;
            // Percentage is relative to 120, so a stored 60 shows 60dp and 50%.
            OnShrinkBoxSizeForPreviewSliderUpdated();
            KeepResizeRatioCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.KeepResizeRatio;
            EnableMouseInteractCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.EnableMouseInteract;
            AlwaysShowTitleBarCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.AlwaysShowTitleBar;
            EnableTitleBarCheckbox.IsOn = BriroTix.Settings.Instance.Features.Shrink.ShowTitlebar;
            // The always-show switch is disabled whenever the title bar switch is off.
            // EnableTitlebarCheckbox_OnToggled applies the same rule on later toggles.
            if (!EnableTitleBarCheckbox.IsOn)
                AlwaysShowTitleBarCheckbox.IsEnabled = false;

            DarkModeAvoidInvertingImagesColors.IsOn = BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2;
            DarkModeKeepColors.IsOn = BriroTix.Settings.Instance.Features.DarkMode.FixColors;
            AutoDisableWhenWindowDark.IsOn = BriroTix.Settings.Instance.Features.DarkMode.AutoDisable;

            // OpacityLevel is stored as 0 to 255 and the slider works in 0.1 to 1, so the value is
            // divided by 255.0 as a floating value: a stored 204 becomes 0.8 and the label shows
            // 80%. Slider coerces anything below its minimum, so a stored value of 25 or less sits
            // at 0.1.
            DefaultOpacityLevelSlider.Value = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel / 255.0;
            OnDefaultOpacitySliderValueUpdated();

            OpacityOnMouseAwayCheckbox.IsOn = BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove;
            OpacityShowHotKeyNotification.IsOn = BriroTix.Settings.Instance.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification;

            GlassModeFilterImages.IsOn = BriroTix.Settings.Instance.Features.GlassMode.FilterImages;
            GlassModeUseGpuAcceleration.IsOn = BriroTix.Settings.Instance.Features.GlassMode.EnableGpuAcceleration;

            AnchorEnableByDefault.IsOn = BriroTix.Settings.Instance.Features.Anchor.Enabled;
            AnchorsHideFromTaskbarWhenShown.IsOn = BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown;

            // Each combo item stands for a number, and 0 means Unlimited. Any value outside 0 to
            // 10, such as 15 or -1, also selects Unlimited.
            // MaximumAnchorsAmountCombobox_OnSelectionChanged maps the selection back to a number.
            switch (BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount) {
                case 0: {
                    MaximumAnchorsAmountCombobox.SelectedItem = UnlimitedAnchors;
                    break;
                }
                case 1: {
                    MaximumAnchorsAmountCombobox.SelectedItem = OneAnchors;
                    break;
                }
                case 2: {
                    MaximumAnchorsAmountCombobox.SelectedItem = TwoAnchors;
                    break;
                }
                case 3: {
                    MaximumAnchorsAmountCombobox.SelectedItem = ThreeAnchors;
                    break;
                }
                case 4: {
                    MaximumAnchorsAmountCombobox.SelectedItem = FourAnchors;
                    break;
                }
                case 5: {
                    MaximumAnchorsAmountCombobox.SelectedItem = FiveAnchors;
                    break;
                }
                case 6: {
                    MaximumAnchorsAmountCombobox.SelectedItem = SixAnchors;
                    break;
                }
                case 7: {
                    MaximumAnchorsAmountCombobox.SelectedItem = SevenAnchors;
                    break;
                }
                case 8: {
                    MaximumAnchorsAmountCombobox.SelectedItem = EightAnchors;
                    break;
                }
                case 9: {
                    MaximumAnchorsAmountCombobox.SelectedItem = NineAnchors;
                    break;
                }
                case 10: {
                    MaximumAnchorsAmountCombobox.SelectedItem = TenAnchors;
                    break;
                }
                default: {
                    MaximumAnchorsAmountCombobox.SelectedItem = UnlimitedAnchors;
                    break;
                }
            }

            // The Auto item's text gets the name of the algorithm that Auto resolves to. With
            // IUIABased as the default it reads "Auto (UI Automation)". Any other default leaves
            // the text as it is.
            var autoMoveAlgoType = WindowManager.GetDefaultMoveAlgorithm();
            switch (autoMoveAlgoType) {
                case AutoMoveAlgorithmType.IUIABased: {
                    AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveIUIABasedItem.Content})";
                    break;
                }
                case AutoMoveAlgorithmType.CaptureBased: {
                    AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveCaptureBasedItem.Content})";
                    break;
                }
            }
            // The capture-based item is disabled rather than removed when CaptureAnchorEngine
            // reports no Windows 11 support. Setting IsSelected from code still works on a
            // disabled item, so a saved CaptureBased choice is still shown below.
            if (!CaptureAnchorEngine.IsSupportedWindows11()) {
                AnchorAutoMoveCaptureBasedItem.IsEnabled = false;
            }

            // An AutoMoveAlgorithm value other than the three listed cases selects no item, and
            // the combo box stays empty.
            switch (BriroTix.Settings.Instance.Features.Anchor.AutoMoveAlgorithm) {
                case AutoMoveAlgorithmType.Auto: {
                    AnchorAutoMoveAutoItem.IsSelected = true;
                    break;
                }
                case AutoMoveAlgorithmType.IUIABased: {
                    AnchorAutoMoveIUIABasedItem.IsSelected = true;
                    break;
                }
                case AutoMoveAlgorithmType.CaptureBased: {
                    AnchorAutoMoveCaptureBasedItem.IsSelected = true;
                    break;
                }
            }

            // The default case comes first in the source, but C# uses it only when neither Left
            // nor Right matches. None and any unknown value both select the None item.
            switch (BriroTix.Settings.Instance.Features.Anchor.PreferredLocation) {
                default: {
                    AnchorNoneScreenItem.IsSelected = true;
                    break;
                }
                case ScreenSide.Left: {
                    AnchorLeftScreenItem.IsSelected = true;
                    break;
                }
                case ScreenSide.Right: {
                    AnchorRightScreenItem.IsSelected = true;
                    break;
                }
            }

            // Right click offers OpenMenu, MinimizeWindow and CloseWindow, and any other stored
            // value, such as None, selects no item. Middle click below offers None in place of
            // OpenMenu.
            switch (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation) {
                case ClickOperationType.OpenMenu: {
                    AnchorRightClickOpenMenuItem.IsSelected = true;
                    break;
                }
                case ClickOperationType.MinimizeWindow: {
                    AnchorRightClickMinimizeWinItem.IsSelected = true;
                    break;
                }
                case ClickOperationType.CloseWindow: {
                    AnchorRightClickCloseWinItem.IsSelected = true;
                    break;
                }
            }
            switch (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation) {
                case ClickOperationType.None: {
                    AnchorMiddleClickNoneItem.IsSelected = true;
                    break;
                }
                case ClickOperationType.MinimizeWindow: {
                    AnchorMiddleClickMinimizeWinItem.IsSelected = true;
                    break;
                }
                case ClickOperationType.CloseWindow: {
                    AnchorMiddleClickCloseWinItem.IsSelected = true;
                    break;
                }
            }
            AnchorShowHoverPreview.IsOn = BriroTix.Settings.Instance.Features.Anchor.ShowPreviewOnMouseHover;
            AnchorAutoMove.IsOn = BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove;

            // Set last, so every guarded handler stays silent while the controls above are loaded.
            _inited = true;
        }

        /// <summary>
        /// Settings window that hosts this page, found on Loaded and null until then. The opacity
        /// confirm dialog and the upgrade navigation both use it.
        /// </summary>
        private SettingsWindow? _settingsWindow;
        /// <summary>
        /// Subscribes on every Loaded and unsubscribes on every Unloaded, so navigating away and
        /// back keeps one subscription instead of stacking handlers.
        /// </summary>
        private void FeaturesView_OnLoaded(object sender, RoutedEventArgs e) {
            _settingsWindow = SettingsWindow.GetSettingsWindow(this);
            _settingsWindow.Activated += OnSettingsWindowActivated;
        }

        private void FeaturesView_OnUnloaded(object sender, RoutedEventArgs e) {
            // Loaded never ran, so there is nothing to detach.
            if (_settingsWindow == null) return;
            _settingsWindow.Activated -= OnSettingsWindowActivated;
        }

        private void OnSettingsWindowActivated(object sender, EventArgs e) {
            // Closes the anchor configurations window when the user returns to the settings
            // window. The closing flag prevents a Close call while that window is already inside
            // its Closing event, which WPF does not allow. The field is cleared here, and
            // OnAnchorConfigurationsWindowClosed clears it again when Closed fires.
            if (_anchorConfigurationsWindow != null && _anchorConfigurationsIsClosing == false) {
                _anchorConfigurationsWindow?.Close();
                _anchorConfigurationsWindow = null;
            }
        }

        /// <summary>
        /// Toggle handlers follow the same steps: return while loading, copy the switch state into
        /// settings, then ask WindowManager to apply it so open windows change at once.
        /// </summary>
        private void HighLightTopMostWinCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
            WindowManager.ApplyHighlightOption();
        }

        private void DisableTopMostWhenMaximizedSwitch_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized = DisableTopMostWhenMaximizedSwitch.IsOn;
            WindowManager.ApplyDisableWhenMaximized();
        }

        /// <summary>
        /// Runs only from a click, so there is no _inited check. It stores the fixed default color
        /// first and then shows that color in the picker, so the setting and the picker agree
        /// before highlights are refreshed.
        /// </summary>
        private void ClearTopModeBorderColorLink_OnLinkClicked(object sender, RoutedEventArgs e) {
            BriroTix.Settings.Instance.Features.SetTop.HighLightColor = new Color(255, 0, 0, 255);
            TopModeBorderColorPicker.SelectedColor = BriroTix.Settings.Instance.Features.SetTop.HighLightColor.AsWindowsMediaColor();

            WindowManager.RefreshHighlights();
        }

        private void TopModeBorderColorPicker_OnColorChanged(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            // Converts the picker's WPF color into the settings color type before the highlights
            // are redrawn.
            BriroTix.Settings.Instance.Features.SetTop.HighLightColor = new Color(TopModeBorderColorPicker.SelectedColor, true);
            WindowManager.RefreshHighlights();
        }

        private void SetTopShowNotificationCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.SetTop.ShowToggledHotKeyNotification = SetTopShowNotificationCheckbox.IsOn;
            // After saving, sends CommandMessage(27) to the IPC server. The null-conditional call
            // skips this when GetIpcServer returns null. Several handlers below send the same
            // message after saving.
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        /// <summary>
        /// Shows the stored thickness, so the label displays the rounded value rather than the raw
        /// slider position.
        /// </summary>
        private void OnSetTopBorderWidthSliderUpdated() {
            SetTopDefaultBorderWidthSliderText.Text = $"{BriroTix.Settings.Instance.Features.SetTop.BorderThickness}";
        }

        private void SetTopDefaultBorderWidthSlider_OnValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e) {

            if (!_inited) return;

            // Rounds to two decimals. A slider at 2.456 is saved and displayed as 2.46, while the
            // slider itself keeps 2.456.
            BriroTix.Settings.Instance.Features.SetTop.BorderThickness = Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
            OnSetTopBorderWidthSliderUpdated();

            WindowManager.RefreshHighlights();
        }

        private void ResetSetTopDefaultBorderWidthSlider_OnLinkClicked(object sender, RoutedEventArgs e) {
            // Setting the slider afterwards raises ValueChanged when the value actually changes,
            // and that handler saves the same value again and refreshes the highlights.
            BriroTix.Settings.Instance.Features.SetTop.BorderThickness = 2;
            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Instance.Features.SetTop.BorderThickness;
            OnSetTopBorderWidthSliderUpdated();
        }

        private void CropHideWhenApplyCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            // Only stores the flag; no apply call follows.
            BriroTix.Settings.Instance.Features.Shrink.HideWindowWhenCropping = CropHideWhenApplyCheckbox.IsOn;
        }

        private void EnableLivePreviewCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            // The argument to SetCompactMode differs between handlers: true here and for the title
            // bar, read mode and smart drag, false for hover preview, resize ratio, original
            // window and mouse interaction. Keep each handler's value when editing.
            WindowManager.SetCompactMode(true);
        }

        private void AlwaysShowTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.AlwaysShowTitleBar = AlwaysShowTitleBarCheckbox.IsOn;
            WindowManager.SetCompactMode(true);
        }

        private void EnableTitlebarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            // Enables or disables the always-show switch to match the title bar switch, the same
            // rule the constructor applies at load.
            AlwaysShowTitleBarCheckbox.IsEnabled = EnableTitleBarCheckbox.IsOn;
            WindowManager.SetCompactMode(true);
        }
        private void ShrinkEnableAutoPositionCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.AutoPosition = ShrinkEnableAutoPositionCheckbox.IsOn;
            WindowManager.ApplyShrinkPosition();
        }

        private void ShowPreviewOnMouseHover_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHover.IsOn;
            // The chained assignment turns both hover size sliders on or off with the switch,
            // matching the startup check in the constructor.
            ShrinkHoverPreviewSizeSlider.IsEnabled = ShrinkBoxSizeForPreviewSlider.IsEnabled = ShowPreviewOnMouseHover.IsOn;
            WindowManager.SetCompactMode(false);
        }

        private void KeepResizeRatioCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.KeepResizeRatio = KeepResizeRatioCheckbox.IsOn;
            WindowManager.SetCompactMode(false);
        }

        private void ShrinkShowOriginalWindowCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.ShowOriginalWindow = ShrinkShowOriginalWindowCheckbox.IsOn;
            WindowManager.SetCompactMode(false);
        }

        private void EnableMouseInteractCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            WindowManager.SetCompactMode(false);
        }

        private void EnableMouseInteractReadModeCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.EnableInteractReadMode = EnableMouseInteractReadModeCheckbox.IsOn;
            WindowManager.SetCompactMode(true);
        }

        /// <summary>
        /// The open configure-apps window, or null. The click handler uses it to allow one window
        /// at a time, and OnMouseInteractConfigureAppsWindowClosed clears it.
        /// </summary>
        private PipConfigureAppsWindow? _mouseInteractConfigureAppsWindow;
        private void MouseInteractConfigureAppsButton_OnLinkClicked(object sender, RoutedEventArgs e) {
            // open new window
            if (_mouseInteractConfigureAppsWindow != null) return;
            // Setting Owner keeps the picker above the settings window and closes it when the
            // settings window closes.
            var uiHostedxWindow = new PipConfigureAppsWindow {Owner = Window.GetWindow(this)};
            // The callback switches mouse interaction off. Because _inited is true by then, that
            // raises EnableMouseInteractCheckbox_OnToggled, which saves false and reapplies
            // compact mode.
            uiHostedxWindow.OnNoAppSelected = () => { EnableMouseInteractCheckbox.IsOn = false; }; // unchecked
            _mouseInteractConfigureAppsWindow = uiHostedxWindow;
            _mouseInteractConfigureAppsWindow.Closed += OnMouseInteractConfigureAppsWindowClosed;
            _mouseInteractConfigureAppsWindow.Show();
        }

        private void OnMouseInteractConfigureAppsWindowClosed(object? sender, EventArgs e) {
            // Clearing the field lets the next click open a fresh window.
            _mouseInteractConfigureAppsWindow = null;
        }

        private void EnableSmartDragCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag = EnableSmartDragCheckbox.IsOn;
            // The tip dialog appears only when smart drag has just been turned on and
            // ShowMouseInteractTipDialog is still set. Turning it off never shows the tip.
            if (BriroTix.Settings.Instance.Features.Shrink.EnableSmartDrag &&
                BriroTix.Settings.Instance.Features.Shrink.ShowMouseInteractTipDialog)
                BriroTix.UI.Features.ShrinkBox.ShrinkPIPTipDialog.ShowTipDialog();
            WindowManager.SetCompactMode(true);
        }

        private void OnShrinkHoverPreviewSizeSliderUpdated() {
            // The dp text truncates and the percentage rounds against 520. At 390 it shows 390dp
            // and 75%; the slider's 200 to 1500 range shows 38% to 288%.
            ShrinkHoverPreviewSizeSliderDpText.Text = $"{(int)ShrinkHoverPreviewSizeSlider.Value}dp";
            var percentage = (int)Math.Round(ShrinkHoverPreviewSizeSlider.Value / 520.0 * 100);
            ShrinkHoverPreviewSizeSliderPercentageText.Text = $"{percentage}%";
        }

        private void ShrinkHoverPreviewSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!_inited) return;
            // Labels refresh before saving. The setting keeps the truncated integer, so 390.7 is
            // stored as 390.
            OnShrinkHoverPreviewSizeSliderUpdated();
            BriroTix.Settings.Instance.Features.Shrink.ShrinkHoverPreviewSize = (int)ShrinkHoverPreviewSizeSlider.Value;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void DarkModeAvoidInvertingImagesColors_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2 = DarkModeAvoidInvertingImagesColors.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void DarkModeKeepColors_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.DarkMode.FixColors = DarkModeKeepColors.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void ShrinkBoxSizeForPreviewSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!_inited) return;
            OnShrinkBoxSizeForPreviewSliderUpdated();
            // Saves the truncated slider value, just like the hover size handler.
            BriroTix.Settings.Instance.Features.Shrink.MaximumSizeForHoverPreview = (int)ShrinkBoxSizeForPreviewSlider.Value;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void OnShrinkBoxSizeForPreviewSliderUpdated() {
            ShrinkBoxSizeForPreviewSliderDpText.Text = $"{(int)ShrinkBoxSizeForPreviewSlider.Value}dp";
            // Percentage is relative to 120. At 90 it shows 90dp and 75%, and the 50 to 400 range
            // shows 42% to 333%.
            var percentage = (int)Math.Round(ShrinkBoxSizeForPreviewSlider.Value / 120.0 * 100);
            ShrinkBoxSizeForPreviewSliderPercentageText.Text = $"{percentage}%";
        }

        private void AutoDisableWhenWindowDark_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void GlassModeFilterImages_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.GlassMode.FilterImages = GlassModeFilterImages.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void GlassModeGpuAccelerationOnToggle(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.GlassMode.EnableGpuAcceleration = GlassModeUseGpuAcceleration.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void ShrinkDefaultSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!_inited) return;
            OnShrinkDefaultSizeSliderUpdated();
            // Saves the truncated slider value after the labels refresh.
            BriroTix.Settings.Instance.Features.Shrink.ShrinkDefaultSize = (int)ShrinkDefaultSizeSlider.Value;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void OnShrinkDefaultSizeSliderUpdated() {
            ShrinkDefaultSizeSliderSliderDpText.Text = $"{(int)ShrinkDefaultSizeSlider.Value}dp";
            // Percentage is relative to 105. The 50 to 400 range shows 48% to 381%, and 105 shows
            // 100%.
            var percentage = (int)Math.Round(ShrinkDefaultSizeSlider.Value / 105.0 * 100);
            ShrinkDefaultSizeSliderPercentageText.Text = $"{percentage}%";
        }

        private void OnDefaultOpacitySliderValueUpdated() {
            // A slider value of 0.75 shows 75%, and the minimum 0.1 shows 10%.
            DefaultOpacityLevelSliderText.Text = $"{(int)Math.Round(DefaultOpacityLevelSlider.Value * 100)}%";
        }

        /// <summary>
        /// async void because it is an event handler, and the await keeps the UI responsive while
        /// the confirm dialog is open.
        /// </summary>
        private async void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

            if (!_inited) return;
            // Converts back to 0 to 255 by truncation: 0.5 gives 127 and 1 gives 255.
            var dest = (byte)(DefaultOpacityLevelSlider.Value * 255);
            var result = await ConfirmDialog.ConfirmLowOpacityAsync(dest, _settingsWindow);

            // When the dialog is declined, the slider returns to the stored level with _inited
            // cleared, so that assignment does not re-enter this handler and open another dialog.
            // The label is refreshed afterwards because the skipped handler did not update it.
            if (!result) {
                _inited = false;
                DefaultOpacityLevelSlider.Value = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel / 255.0;
                _inited = true;

                OnDefaultOpacitySliderValueUpdated();
                return;
            }

            // Saving happens only after the await and only on acceptance, so a declined change
            // leaves the stored level untouched.
            BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel = dest;
            OnDefaultOpacitySliderValueUpdated();
            
            WindowManager.ApplyOpacityLevel();
        }
        
        private void OpacityShowHotKeyNotification_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.OpacityMode.ShowClickThroughToggledHotKeyNotification = OpacityShowHotKeyNotification.IsOn;
            ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(27));
        }

        private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
            WindowManager.ApplyMouseAboveOpacity();
        }
        
        private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
            // Turning anchors on calls EnableAnchors(false) and turning them off calls
            // DisableAnchors, so the running anchors follow the switch at once.
            if (BriroTix.Settings.Instance.Features.Anchor.Enabled) {
                WindowManager.EnableAnchors(false);
            }
            else {
                WindowManager.DisableAnchors();
            }
        }

        private void AnchorsHideFromTaskbarWhenShown_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown = AnchorsHideFromTaskbarWhenShown.IsOn;
            // The two states reapply differently: on calls ReregisterWindowSubscription and off
            // calls ApplyPanelChange.
            if (BriroTix.Settings.Instance.Features.Anchor.HideInTaskbarWhenShown) {
                WindowManager.ReregisterWindowSubscription();
            } else {
                WindowManager.ApplyPanelChange();
            }
        }

        private void MaximumAnchorsAmountCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!_inited) return;
            // Reverses the constructor's mapping: Unlimited stores 0 and each numbered item stores
            // its number. Each branch returns once it matches, and nothing is written when no item
            // is selected. No apply call follows.
            if (UnlimitedAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 0;
                return;
            }

            if (OneAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 1;
                return;
            }

            if (TwoAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 2;
                return;
            }

            if (ThreeAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 3;
                return;
            }

            if (FourAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 4;
                return;
            }

            if (FiveAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 5;
                return;
            }

            if (SixAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 6;
                return;
            }

            if (SevenAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 7;
                return;
            }

            if (EightAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 8;
                return;
            }

            if (NineAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 9;
                return;
            }

            if (TenAnchors.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AnchorMaxCount = 10;
                return;
            }
        }

        private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            // Only stored; no apply call follows.
            BriroTix.Settings.Instance.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
        }

        private void ProVersionMarker_OnMouseDown(object sender, MouseButtonEventArgs e) {
            // Every PRO marker on the page uses this handler to switch the settings window to the
            // upgrade view.
            _settingsWindow.ShowView(WindowView.Upgrade);
        }
        private void AnchorAutoMove_OnToggled(object sender, RoutedEventArgs e) {
            if (!_inited) return;
            BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;
            // The flag is saved even when no windows are anchored. The anchor icons are updated or
            // reset only when some windows are.
            if (!WindowManager.HasAnchoredWindows()) return;
            if (BriroTix.Settings.Instance.Features.Anchor.EnableAutoMove) {
                WindowManager.UpdateAnchorIcons();
            }
            else {
                WindowManager.ResetAnchorIcons();
            }
        }

        private void AnchorPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!_inited) return;
            if (AnchorNoneScreenItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.None;
            } else if (AnchorLeftScreenItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.Left;
            } else if (AnchorRightScreenItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.Right;
            }
            // The side is saved first. Anchors are then reset only when some windows are anchored,
            // so the new side takes effect at once.
            if (!WindowManager.HasAnchoredWindows()) return;
            WindowManager.ResetAnchors();
        }

        private void AnchorAutoMoveAlgorithmCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!_inited) return;
            if (AnchorAutoMoveAutoItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AutoMoveAlgorithm = AutoMoveAlgorithmType.Auto;
            }
            else if (AnchorAutoMoveIUIABasedItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AutoMoveAlgorithm = AutoMoveAlgorithmType.IUIABased;
            }
            else if (AnchorAutoMoveCaptureBasedItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.AutoMoveAlgorithm = AutoMoveAlgorithmType.CaptureBased;
            }
            // Rebuilds the anchor engine after every selection, whether or not any windows are
            // anchored.
            WindowManager.RebuildAnchorEngine();
        }

        /// <summary>
        /// The single open configurations window; null means none is open.
        /// </summary>
        private AnchorsConfigurationsWindow? _anchorConfigurationsWindow;
        /// <summary>
        /// True between the window's Closing and Closed events, so OnSettingsWindowActivated does
        /// not call Close while a close is already in progress.
        /// </summary>
        private bool _anchorConfigurationsIsClosing;
        private void AnchorsVisibleConfigurationsButton_OnClicked(object sender, RoutedEventArgs e) {

            // Opens at most one configurations window, owned by the settings window. Activating
            // the settings window later closes it through OnSettingsWindowActivated.
            if (_anchorConfigurationsWindow != null) {
                return;
            }

            _anchorConfigurationsWindow = new AnchorsConfigurationsWindow {
                Owner = Window.GetWindow(this)
            };
            
            _anchorConfigurationsWindow.Closing += _anchorConfigurationsWindow_OnClosing;
            _anchorConfigurationsWindow.Closed += OnAnchorConfigurationsWindowClosed;
            _anchorConfigurationsWindow.Show();
        }

        private void _anchorConfigurationsWindow_OnClosing(object? sender, CancelEventArgs e) {
            _anchorConfigurationsIsClosing = true;
        }

        private void OnAnchorConfigurationsWindowClosed(object? sender, EventArgs e) {
            // Clears both fields so the next click can open a new window.
            _anchorConfigurationsWindow = null;
            _anchorConfigurationsIsClosing = false;
        }

        private void AnchorRightClickCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!_inited) return;
            // Maps the selected item back to a ClickOperationType and only stores it; there is no
            // apply call.
            if (AnchorRightClickOpenMenuItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.OpenMenu;
            }
            else if (AnchorRightClickMinimizeWinItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.MinimizeWindow;
            }
            else if (AnchorRightClickCloseWinItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.CloseWindow;
            }
        }

        private void AnchorMiddleClickCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!_inited) return;
            // Same mapping for middle click, with None in place of OpenMenu.
            if (AnchorMiddleClickNoneItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.None;
            }
            else if (AnchorMiddleClickMinimizeWinItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.MinimizeWindow;
            }
            else if (AnchorMiddleClickCloseWinItem.IsSelected) {
                BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.CloseWindow;
            }
        }
    }
}
