using Microsoft.Win32;
using ModernWpf.Media.Animation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using BriroTix.DataUnits;
using BriroTix.MessageBox;
using BriroTix.UI.Settings;

namespace BriroTix.UI.Settings.Views;

using Settings = BriroTix.Settings;

/// <summary>
/// Interaction logic for FeaturesView.xaml
/// </summary>
public partial class FeaturesView : Page
{
    /// <summary>
    /// The PRO markers are shown only in the free edition. This is a plain property with no change
    /// notification, so the binding reads it once.
    /// </summary>
    public Visibility ProVersionMarkerVisibility => ProEditionService.Instance.IsProEdition() ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Free-edition locking comes first. All values are then loaded while _AllowUserInteractions is
    /// still false. Assigning IsOn, Value and SelectedItem raises the change handlers, and the flag
    /// makes them return before they write settings back or call FeatureHelpers.
    /// </summary>
    public FeaturesView()
    {
        InitializeComponent();

        FluentWPF.Acrylic.EnableBackdropTransition(AutomoveAlgorithmStackpanel);

        //disable interactions
        if(!ProEditionService.Instance.IsProEdition())
        {
            // Labels and value texts are disabled too, so a whole locked row renders greyed, not
            // just its input.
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
            ShrinkShowOriginalWindowCheckbox.IsEnabled =  false;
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

            AnchorEnableByDefault.IsEnabled = false;
            MaximumAnchorsAmountCombobox.IsEnabled = false;
            AnchorPreferredLocationCombobox.IsEnabled = false;
            AnchorAutoMoveAlgorithmCombobox.IsEnabled = false;
            AnchorShowHoverPreview.IsEnabled = false;
            AnchorAutoMove.IsEnabled = false;
            AnchorsVisibleConfigurationsButton.IsEnabled = false;
            AnchorRightClickCombo.IsEnabled = false;
            AnchorMiddleClickCombo.IsEnabled = false;
        }

        //Top
        {
            HighLightTopMostWinCheckbox.IsOn = Settings.Get().Features.SetTop.HighLight;
            DisableTopMostWhenMaximizedSwitch.IsOn = Settings.Get().Features.SetTop.DisableWhenMaximized;
            SetTopShowNotificationCheckbox.IsOn = Settings.Get().Features.SetTop.ShowToggledHotKeyNotification;
            TopModeBorderColorPicker.SelectedColor = Settings.Get().Features.SetTop.HighLightColor.AsWindowsMediaColor();
            // The text helper reads the stored thickness, so it shows the setting even if the
            // slider clamped it.
            SetTopDefaultBorderWidthSlider.Value = Settings.Get().Features.SetTop.BorderThickness;
            UpdateSetTopDefaultBorderWidthSliderText();
        }

        //Shrink
        {
            CropHideWhenApplyCheckbox.IsOn = Settings.Get().Features.Shrink.HideWindowWhenCropping;
            EnableSmartDragCheckbox.IsOn = Settings.Get().Features.Shrink.EnableSmartDrag;
            // The text helper reads the slider, so it must run after this assignment. A stored
            // size outside 40..105 is clamped by the slider and displayed clamped.
            ShrinkDefaultSizeSlider.Value = Settings.Get().Features.Shrink.ShrinkDefaultSize;
            UpdateShrinkDefaultSizeSliderText();
            EnableLivePreviewCheckbox.IsOn = Settings.Get().Features.Shrink.EnableLivePreview;
            ShrinkShowOriginalWindowCheckbox.IsOn = Settings.Get().Features.Shrink.ShowOriginalWindow;
            ShowPreviewOnMouseHover.IsOn = Settings.Get().Features.Shrink.ShowPreviewOnMouseHover;
            // Only applies in the pro edition. In the free edition the switch and both sliders are
            // already disabled above. When hover preview is off, its size sliders stay disabled,
            // following the same rule as ShrinkShowPreviewOnMouseHoverOnToggle.
            if(this.ShowPreviewOnMouseHover.IsEnabled)
            {
                if(this.ShowPreviewOnMouseHover.IsOn == false)
                {
                    this.ShrinkHoverPreviewSizeSlider.IsEnabled = false;
                    this.ShrinkBoxSizeForPreviewSlider.IsEnabled = false;
                }
            }
            ShrinkEnableAutoPositionCheckbox.IsOn = Settings.Get().Features.Shrink.AutoPosition;
            EnableMouseInteractReadModeCheckbox.IsOn = Settings.Get().Features.Shrink.EnableInteractReadMode;
            ShrinkHoverPreviewSizeSlider.Value = Settings.Get().Features.Shrink.ShrinkHoverPreviewSize;
            UpdateShrinkHoverPreviewSlider();
            ShrinkBoxSizeForPreviewSlider.Value = Settings.Get().Features.Shrink.MaximumSizeForHoverPreview;
            UpdateBoxSizeForPreviewSlider();
            KeepResizeRatioCheckbox.IsOn = Settings.Get().Features.Shrink.KeepResizeRatio;
            EnableMouseInteractCheckbox.IsOn = Settings.Get().Features.Shrink.EnableMouseInteract;
            AlwaysShowTitleBarCheckbox.IsOn = Settings.Get().Features.Shrink.AlwaysShowTitleBar;
            EnableTitleBarCheckbox.IsOn = Settings.Get().Features.Shrink.ShowTitlebar;
            // Always-show is only meaningful with the title bar on. This mirrors the rule in
            // EnableTitleBarCheckboxOnToggle.
            if(this.EnableTitleBarCheckbox.IsOn == false)
            {
                this.AlwaysShowTitleBarCheckbox.IsEnabled = false;
            }
        }

        //Dark
        {
            DarkModeAvoidInvertingImagesColors.IsOn = Settings.Get().Features.DarkMode.FilterImagesV2;
            DarkModeKeepColors.IsOn = Settings.Get().Features.DarkMode.FixColors;
            AutoDisableWhenWindowDark.IsOn = Settings.Get().Features.DarkMode.AutoDisable;
        }

        //Opacity
        {
            // OpacityLevel is stored as a byte (0..255), and the slider works on 0.05..1. For
            // example, 128 / 255 ≈ 0.502 is shown as 50%. WPF coerces a stored level below 0.05 up
            // to the slider minimum, but nothing is written back because interactions are still
            // off.
            DefaultOpacityLevelSlider.Value = Settings.Get().Features.OpacityMode.OpacityLevel / 255d;
            UpdateDefaultOpacityLevelSliderText();
            OpacityOnMouseAwayCheckbox.IsOn = Settings.Get().Features.OpacityMode.DisableWhenMouseAbove;
            OpacityShowHotKeyNotification.IsOn = Settings.Get().Features.OpacityMode.ShowClickThroughToggledHotKeyNotification;
        }

        //Glass
        {
            GlassModeFilterImages.IsOn = Settings.Get().Features.GlassMode.FilterImages;
            GlassModeUseGpuAcceleration.IsOn = Settings.Get().Features.GlassMode.EnableGpuAcceleration;
        }

        //Anchor
        {
            AnchorEnableByDefault.IsOn = Settings.Get().Features.Anchor.Enabled;

            // 0 means unlimited. Any value outside 1..10 also selects the Unlimited item.
            var anchorsMaxAmount = Settings.Get().Features.Anchor.AnchorMaxCount;

            switch(anchorsMaxAmount)
            {
                case 1:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.OneAnchors;
                        break;
                    }
                case 2:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.TwoAnchors;
                        break;
                    }
                case 3:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.ThreeAnchors;
                        break;
                    }
                case 4:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.FourAnchors;
                        break;
                    }
                case 5:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.FiveAnchors;
                        break;
                    }
                case 6:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.SixAnchors;
                        break;
                    }
                case 7:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.SevenAnchors;
                        break;
                    }
                case 8:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.EightAnchors;
                        break;
                    }
                case 9:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.NineAnchors;
                        break;
                    }
                case 10:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.TenAnchors;
                        break;
                    }
                case 0:
                default:
                    {
                        MaximumAnchorsAmountCombobox.SelectedItem = this.UnlimitedAnchors;
                        break;
                    }
            }

            // The "Auto" label gets the algorithm Auto resolves to, e.g. "Auto (IUIA based)". This
            // value is the resolved type, not the stored setting, which is read separately below.
            var autoMoveAlg = FeatureHelpers.Instance.GetActualAutoMoveAlgorithmType();

            switch(autoMoveAlg)
            {
                case Settings.Behaviors.AutoMoveAlgorithmType.IUIABased:
                    {
                        AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveIUIABasedItem.Content})";
                        break;
                    }
                case Settings.Behaviors.AutoMoveAlgorithmType.CaptureBased:
                    {
                        AnchorAutoMoveAutoItem.Content = $"{AnchorAutoMoveAutoItem.Content} ({AnchorAutoMoveCaptureBasedItem.Content})";
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            // Capture-based moving is unavailable before Windows 10 1809, so that choice is greyed
            // out there.
            if(!Version.OS.IsWindows10_1809_Or_Above())
            {
                // the EVENT_OBJECT_LOCATIONCHANGE its not available on Win10 1803 and below
                AnchorAutoMoveCaptureBasedItem.IsEnabled = false;
            }

            // The same variable is reused for the stored choice, which may be Auto itself.
            autoMoveAlg = Settings.Get().Features.Anchor.AutoMoveAlgorithm;

            switch(autoMoveAlg)
            {
                case Settings.Behaviors.AutoMoveAlgorithmType.Auto:
                    {
                        AnchorAutoMoveAutoItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.AutoMoveAlgorithmType.IUIABased:
                    {
                        AnchorAutoMoveIUIABasedItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.AutoMoveAlgorithmType.CaptureBased:
                    {
                        AnchorAutoMoveCaptureBasedItem.IsSelected = true;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            var preferredWindowLocation = Settings.Get().Features.Anchor.PreferredLocation;

            switch(preferredWindowLocation)
            {
                case WindowLocation.Left:
                    {
                        AnchorLeftScreenItem.IsSelected = true;
                        break;
                    }
                case WindowLocation.Right:
                    {
                        AnchorRightScreenItem.IsSelected = true;
                        break;
                    }
                default:
                    {
                        AnchorNoneScreenItem.IsSelected = true;
                        break;
                    }
            }

            // There is no default branch. A value not listed here leaves no item selected.
            var rightClickAction = Settings.Get().Features.Anchor.RightClickOperation;

            switch(rightClickAction)
            {
                case Settings.Behaviors.ClickOperationType.OpenMenu:
                    {
                        AnchorRightClickOpenMenuItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.ClickOperationType.MinimizeWindow:
                    {
                        AnchorRightClickMinimizeWinItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.ClickOperationType.CloseWindow:
                    {
                        AnchorRightClickCloseWinItem.IsSelected = true;
                        break;
                    }
            }

            // There is no default branch. A value not listed here leaves no item selected.
            var middleClickAction = Settings.Get().Features.Anchor.MiddleClickOperation;

            switch(middleClickAction)
            {
                case Settings.Behaviors.ClickOperationType.None:
                    {
                        AnchorMiddleClickNoneItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.ClickOperationType.MinimizeWindow:
                    {
                        AnchorMiddleClickMinimizeWinItem.IsSelected = true;
                        break;
                    }
                case Settings.Behaviors.ClickOperationType.CloseWindow:
                    {
                        AnchorMiddleClickCloseWinItem.IsSelected = true;
                        break;
                    }
            }

            AnchorShowHoverPreview.IsOn = Settings.Get().Features.Anchor.ShowPreviewOnMouseHover;
            AnchorAutoMove.IsOn = Settings.Get().Features.Anchor.EnableAutoMove;
        }

        // Only after every control holds its stored value do user changes start reaching the
        // settings.
        _AllowUserInteractions = true;
    }

    /// <summary>
    /// False during construction so that control updates made while loading are not treated as user
    /// edits.
    /// </summary>
    bool _AllowUserInteractions;

    /// <summary>
    /// Null until EventOnLoaded. EventScrollViewOnPreviewMouseDown depends on it being set.
    /// </summary>
    SettingsWindow settingsWindow;

    void EventOnLoaded(object sender, RoutedEventArgs e)
    {
        settingsWindow = SettingsWindow.GetWindowForElement(this);
        // Subscribed on every Loaded and removed on every Unloaded, so repeated navigation keeps
        // exactly one subscription.
        settingsWindow.Activated += OnPageActivated;
    }

    void EventOnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded can arrive without a matching Loaded having set the window.
        if(settingsWindow == null)
        {
            return;
        }

        settingsWindow.Activated -= OnPageActivated;
    }

    /// <summary>
    /// When the settings window is activated, any open anchor visibility window is closed. The flag
    /// stops a second Close call while that window is already inside its own closing sequence,
    /// which can itself activate this owner window.
    /// </summary>
    void OnPageActivated(object sender, EventArgs e)
    {
        if(this._AnchorVisibilityConfigWindow != null && !this._AnchorVisibilityConfigCloseBeingRequested)
        {
            this._AnchorVisibilityConfigWindow.Close();
            this._AnchorVisibilityConfigWindow = null;
        }
    }

    //Set Top

    void HighLightTopMostWinCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.SetTop.HighLight = this.HighLightTopMostWinCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateTopMostState();
    }

    void DisableTopMostWhenMaximizedSwitchOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.SetTop.DisableWhenMaximized = this.DisableTopMostWhenMaximizedSwitch.IsOn;
        FeatureHelpers.Instance.CheckAndDisableTopMostForMaximizedWindows();
    }

    void SetTopModeBorderColorBoxResetOnClick(object sender, RoutedEventArgs e)
    {
        // Assigning SelectedColor below can raise ColorChanged, which stores the picker's colour
        // again. The explicit call afterwards reapplies the highlight in either case.
        Settings.Get().Features.SetTop.HighLightColor = new Color(255, 0, 0, 255);
        this.TopModeBorderColorPicker.SelectedColor = Settings.Get().Features.SetTop.HighLightColor.AsWindowsMediaColor();
        FeatureHelpers.Instance.SetTopMostHighlightColor();
    }

    void TopModeBorderColorPickerOnColorChanged(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.SetTop.HighLightColor = new Color(this.TopModeBorderColorPicker.SelectedColor, true);
        FeatureHelpers.Instance.SetTopMostHighlightColor();
    }

    void SetTopModeShowHotKeyNotificationCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.SetTop.ShowToggledHotKeyNotification = this.SetTopShowNotificationCheckbox.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void UpdateSetTopDefaultBorderWidthSliderText()
    {
        // Shows the stored setting rather than the slider, so it reflects the rounded value
        // written by the slider handler.
        this.SetTopDefaultBorderWidthSliderText.Text = $"{Settings.Get().Features.SetTop.BorderThickness}";
    }

    void SetTopModeBorderWidthSliderOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if(!this._AllowUserInteractions) return;

        // Rounded to two decimals. The slider is continuous over 1..10, so 3.14159 is stored as
        // 3.14.
        Settings.Get().Features.SetTop.BorderThickness = Math.Round(this.SetTopDefaultBorderWidthSlider.Value, 2);

        UpdateSetTopDefaultBorderWidthSliderText();
        FeatureHelpers.Instance.SetTopMostHighlightColor();
    }

    void SetTopModeDefaultBorderWidth_OnClick(object sender, RoutedEventArgs e)
    {
        Settings.Get().Features.SetTop.BorderThickness = 2;
        // When the slider was not already at 2, this assignment raises
        // SetTopModeBorderWidthSliderOnValueChanged, which stores 2 again and reapplies the
        // border.
        SetTopDefaultBorderWidthSlider.Value = Settings.Get().Features.SetTop.BorderThickness;

        UpdateSetTopDefaultBorderWidthSliderText();
    }

    //shrink

    void CropHideWhenApplyCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.HideWindowWhenCropping = this.CropHideWhenApplyCheckbox.IsOn;
    }

    void EnableLivePreviewCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.EnableLivePreview = this.EnableLivePreviewCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows();
    }

    void AlwaysShowTitleBarCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.AlwaysShowTitleBar = this.AlwaysShowTitleBarCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows();
    }

    void EnableTitleBarCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.ShowTitlebar = this.EnableTitleBarCheckbox.IsOn;

        this.AlwaysShowTitleBarCheckbox.IsEnabled = this.EnableTitleBarCheckbox.IsOn;

        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows();
    }

    void ShrinkAutoMovePositionOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.AutoPosition = this.ShrinkEnableAutoPositionCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateShrinkMenuState();
    }

    void ShrinkShowPreviewOnMouseHoverOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.ShowPreviewOnMouseHover = this.ShowPreviewOnMouseHover.IsOn;
        // Both size sliders follow the hover switch.
        this.ShrinkHoverPreviewSizeSlider.IsEnabled = this.ShrinkBoxSizeForPreviewSlider.IsEnabled = this.ShowPreviewOnMouseHover.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows(false);
    }

    void KeepResizeRatioCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.KeepResizeRatio = this.KeepResizeRatioCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows(false);
    }

    void ShrinkShowOriginalWindowCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.ShowOriginalWindow = this.ShrinkShowOriginalWindowCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows(false);
    }

    void ShrinkEnableMouseInteractCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.EnableMouseInteract = this.EnableMouseInteractCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows(false);
    }

    void EnableMouseInteractReadModeCheckBoxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.EnableInteractReadMode = this.EnableMouseInteractReadModeCheckbox.IsOn;
        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows();
    }

    void MouseInteractConfigureAppsButtonOnClick(object sender, RoutedEventArgs e)
    {
        // Only one configuration window is opened. Further clicks are ignored while it exists.
        if(this._MouseInteractAppsConfigWindow != null)
        {
            return;
        }

        this._MouseInteractAppsConfigWindow = new UI.Settings.Views.SubWindows.MouseInteractAppsConfigWindow
        {
            Owner = Window.GetWindow(this)
        };

        // Turning the switch off here goes through ShrinkEnableMouseInteractCheckboxOnToggle, so
        // the setting and the shrinked windows follow.
        this._MouseInteractAppsConfigWindow.FailedAndRevertSwitchOff = () => this.EnableMouseInteractCheckbox.IsOn = false;
        
        // Clearing the field on Closed allows the button to open a new window. Only one is kept
        // open at a time.
        this._MouseInteractAppsConfigWindow.Closed += (_, __) => this._MouseInteractAppsConfigWindow = null;

        this._MouseInteractAppsConfigWindow.Show();
    }

    /// <summary>
    /// Null when no configuration window is open.
    /// </summary>
    UI.Settings.Views.SubWindows.MouseInteractAppsConfigWindow _MouseInteractAppsConfigWindow;

    void EnableSmartDragCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.Shrink.EnableSmartDrag = this.EnableSmartDragCheckbox.IsOn;

        // The tip is offered only when smart drag is being turned on and the tip flag is still
        // set.
        if(Settings.Get().Features.Shrink.EnableSmartDrag && Settings.Get().Features.Shrink.ShowMouseInteractTipDialog)
        {
            SmartDragTipDialog.TryShowTipDialogOnAppSettingEnabled();
        }

        FeatureHelpers.Instance.UpdateOpenInShrinkedWindows();
    }

    void UpdateShrinkHoverPreviewSlider()
    {
        this.ShrinkHoverPreviewSizeSliderDpText.Text = $"{(int)this.ShrinkHoverPreviewSizeSlider.Value}dp";

        // Must match the slider Maximum in XAML. For example 260 / 520 gives 50%, and the minimum
        // 120 gives 23%.
        var maxSize = 520;

        var percentageValue = (int)Math.Round((this.ShrinkHoverPreviewSizeSlider.Value / maxSize) * 100);

        this.ShrinkHoverPreviewSizeSliderPercentageText.Text = $"{percentageValue}%";
    }

    void ShrinkHoverPreviewSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if(!this._AllowUserInteractions) return;

        UpdateShrinkHoverPreviewSlider();

        // Truncated, not rounded, so 300.7 is stored as 300, matching the dp text.
        Settings.Get().Features.Shrink.ShrinkHoverPreviewSize = (int)this.ShrinkHoverPreviewSizeSlider.Value;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    //dark mode

    void DarkModeSettingsToggled(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.DarkMode.FilterImagesV2 = this.DarkModeAvoidInvertingImagesColors.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void DarkModeKeepColorsSettingsToggled(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.DarkMode.FixColors = this.DarkModeKeepColors.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void ShrinkBoxSizeForPreviewSliderOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if(!this._AllowUserInteractions) return;

        UpdateBoxSizeForPreviewSlider();

        Settings.Get().Features.Shrink.MaximumSizeForHoverPreview = (int)this.ShrinkBoxSizeForPreviewSlider.Value;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void UpdateBoxSizeForPreviewSlider()
    {
        this.ShrinkBoxSizeForPreviewSliderDpText.Text = $"{(int)this.ShrinkBoxSizeForPreviewSlider.Value}dp";

        // Must match the slider Maximum in XAML. For example 60 / 120 gives 50%, and the minimum
        // 40 gives 33%.
        var maxSize = 120;

        var percentageValue = (int)Math.Round((this.ShrinkBoxSizeForPreviewSlider.Value / maxSize) * 100);

        this.ShrinkBoxSizeForPreviewSliderPercentageText.Text = $"{percentageValue}%";
    }

    void AutoDisableWhenWindowDarkOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.DarkMode.AutoDisable = this.AutoDisableWhenWindowDark.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    //glass
    void GlassModeFilterImagesOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.GlassMode.FilterImages = this.GlassModeFilterImages.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void GlassModeGpuAccelerationOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.GlassMode.EnableGpuAcceleration = this.GlassModeUseGpuAcceleration.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void ShrinkDefaultSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if(!this._AllowUserInteractions) return;

        UpdateShrinkDefaultSizeSliderText();

        Settings.Get().Features.Shrink.ShrinkDefaultSize = (int)this.ShrinkDefaultSizeSlider.Value;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void UpdateShrinkDefaultSizeSliderText()
    {
        this.ShrinkDefaultSizeSliderSliderDpText.Text = $"{(int)this.ShrinkDefaultSizeSlider.Value}dp";

        // Must match the slider Maximum in XAML. For example 84 / 105 gives 80%, and the minimum
        // 40 gives 38%.
        var maxSize = 105;

        var percentageValue = (int)Math.Round((this.ShrinkDefaultSizeSlider.Value / maxSize) * 100);

        this.ShrinkDefaultSizeSliderPercentageText.Text = $"{percentageValue}%";
    }

    void UpdateDefaultOpacityLevelSliderText()
    {
        this.DefaultOpacityLevelSliderText.Text = $"{(int)Math.Round(this.DefaultOpacityLevelSlider.Value * 100)}%";
    }

    /// <summary>
    /// Runs as async void, so it returns to WPF at the await. Settings are written only after
    /// FeatureHelpers reports that the level was applied. If it was not applied, the slider is put
    /// back to the stored level.
    /// </summary>
    async void DefaultOpacityLevelSliderOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if(!this._AllowUserInteractions) return;

        // Truncates to 0..255. For example 0.05 * 255 = 12.75 gives 12, and 0.5 gives 127. When
        // read back, 127 / 255 ≈ 0.498, which still shows as 50%.
        byte value = (byte)(this.DefaultOpacityLevelSlider.Value * 255);

        var reApplied = await FeatureHelpers.Instance.ApplyDefaultOpacityLevelSliderValue(value, this.settingsWindow);

        if(!reApplied)
        {
            // The flag is cleared while the slider is reset, so that assignment re-enters this
            // handler as a no-op and does not apply the old value again.
            this._AllowUserInteractions = false;

            this.DefaultOpacityLevelSlider.Value = Settings.Get().Features.OpacityMode.OpacityLevel/255d;

            this._AllowUserInteractions = true;

            this.UpdateDefaultOpacityLevelSliderText();

            return;
        }

        // Stored only on the success path, so the setting never holds a level that FeatureHelpers
        // declined.
        Settings.Get().Features.OpacityMode.OpacityLevel = value;

        this.UpdateDefaultOpacityLevelSliderText();

        FeatureHelpers.Instance.ReApplyActiveOpacity();
    }

    void OpacityShowHotKeyNotificationOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.OpacityMode.ShowClickThroughToggledHotKeyNotification = this.OpacityShowHotKeyNotification.IsOn;
        MainWindow.Instance?.ReloadSettings(Settings.SettingsReloadType.Full);
    }

    void AnchorEnableByDefaultOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        Settings.Get().Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;

        // Turning anchors off closes the anchor window immediately, and turning them on searches
        // for one straight away.
        if(Settings.Get().Features.Anchor.Enabled)
        {
            FeatureHelpers.Instance.FindAnchorWindow();
        }
        else
        {
            FeatureHelpers.Instance.CloseAnchorWindow();
        }
    }

    void AnchorMaximumAnchorsAmountComboboxOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        // Maps items back to counts, with Unlimited stored as 0, the inverse of the constructor
        // switch.
        if(UnlimitedAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 0;
        }
        else if(this.OneAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 1;
        }
        else if(this.TwoAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 2;
        }
        else if(this.ThreeAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 3;
        }
        else if(this.FourAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 4;
        }
        else if(this.FiveAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 5;
        }
        else if(this.SixAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 6;
        }
        else if(this.SevenAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 7;
        }
        else if(this.EightAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 8;
        }
        else if(this.NineAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 9;
        }
        else if(this.TenAnchors.IsSelected)
        {
            Settings.Get().Features.Anchor.AnchorMaxCount = 10;
        }
    }

    void AnchorShowHoverPreviewOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        Settings.Get().Features.Anchor.ShowPreviewOnMouseHover = this.AnchorShowHoverPreview.IsOn;
    }

    void AnchorPreferredLocationComboboxOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        if(this.AnchorNoneScreenItem.IsSelected)
        {
            Settings.Get().Features.Anchor.PreferredLocation = WindowLocation.None;
        }
        else if(this.AnchorLeftScreenItem.IsSelected)
        {
            Settings.Get().Features.Anchor.PreferredLocation = WindowLocation.Left;
        }
        else if(this.AnchorRightScreenItem.IsSelected)
        {
            Settings.Get().Features.Anchor.PreferredLocation = WindowLocation.Right;
        }

        // The choice is saved even before FeatureHelpers has started. The anchor window is rebuilt
        // only once it has.
        if(!FeatureHelpers.Instance.WasStarted)
        {
            return;
        }

        // Closing and then finding the anchor window again lets it be placed using the new
        // preferred location.
        FeatureHelpers.Instance.CloseAnchorWindow();
        FeatureHelpers.Instance.FindAnchorWindow();
    }

    void AnchorAutoMoveAlgorithmOnChange(object sender, SelectionChangedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        if(this.AnchorAutoMoveAutoItem.IsSelected)
        {
            Settings.Get().Features.Anchor.AutoMoveAlgorithm = Settings.Behaviors.AutoMoveAlgorithmType.Auto;
        }
        else if(this.AnchorAutoMoveIUIABasedItem.IsSelected)
        {
            Settings.Get().Features.Anchor.AutoMoveAlgorithm = Settings.Behaviors.AutoMoveAlgorithmType.IUIABased;
        }
        else if(this.AnchorAutoMoveCaptureBasedItem.IsSelected)
        {
            Settings.Get().Features.Anchor.AutoMoveAlgorithm = Settings.Behaviors.AutoMoveAlgorithmType.CaptureBased;
        }

        FeatureHelpers.Instance.ReloadAnchorAutoMoveAlgorithm();
    }

    void AnchorsVisibleConfigurationsButtonOnClick(object sender, RoutedEventArgs e)
    {
        // Only one anchor visibility window is opened. Further clicks are ignored while it exists.
        if(this._AnchorVisibilityConfigWindow != null)
        {
            return;
        }

        this._AnchorVisibilityConfigWindow = new UI.Settings.Views.SubWindows.AnchorAppsVisibilityConfigWindow()
        {
            Owner = Window.GetWindow(this)
        };

        // Set in Closing and cleared in Closed, so OnPageActivated leaves a window that is already
        // shutting down alone.
        this._AnchorVisibilityConfigWindow.Closing += (_, __) => this._AnchorVisibilityConfigCloseBeingRequested = true;
        this._AnchorVisibilityConfigWindow.Closed += (_, __) =>
        {
            this._AnchorVisibilityConfigWindow = null;
            this._AnchorVisibilityConfigCloseBeingRequested = false;
        };

        this._AnchorVisibilityConfigWindow.Show();
    }

    void OpacityOnMouseAwayCheckboxOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions) return;

        Settings.Get().Features.OpacityMode.DisableWhenMouseAbove = this.OpacityOnMouseAwayCheckbox.IsOn;
        FeatureHelpers.Instance.SetAllOpacityWindowsDisableWhenMouseAbove();
    }

    void EventScrollViewOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        this.settingsWindow.ManuallyHandleClick();
    }

    void AnchorRightClickComboOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        if(this.AnchorRightClickOpenMenuItem.IsSelected)
        {
            Settings.Get().Features.Anchor.RightClickOperation = Settings.Behaviors.ClickOperationType.OpenMenu;
        }
        else if(this.AnchorRightClickMinimizeWinItem.IsSelected)
        {
            Settings.Get().Features.Anchor.RightClickOperation = Settings.Behaviors.ClickOperationType.MinimizeWindow;
        }
        else if(this.AnchorRightClickCloseWinItem.IsSelected)
        {
            Settings.Get().Features.Anchor.RightClickOperation = Settings.Behaviors.ClickOperationType.CloseWindow;
        }
    }

    void AnchorMiddleClickComboOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        if(this.AnchorMiddleClickNoneItem.IsSelected)
        {
            Settings.Get().Features.Anchor.MiddleClickOperation = Settings.Behaviors.ClickOperationType.None;
        }
        else if(this.AnchorMiddleClickMinimizeWinItem.IsSelected)
        {
            Settings.Get().Features.Anchor.MiddleClickOperation = Settings.Behaviors.ClickOperationType.MinimizeWindow;
        }
        else if(this.AnchorMiddleClickCloseWinItem.IsSelected)
        {
            Settings.Get().Features.Anchor.MiddleClickOperation = Settings.Behaviors.ClickOperationType.CloseWindow;
        }
    }

    void AnchorAutoMoveOnToggle(object sender, RoutedEventArgs e)
    {
        if(!this._AllowUserInteractions)
        {
            return;
        }

        Settings.Get().Features.Anchor.EnableAutoMove = this.AnchorAutoMove.IsOn;
        // The setting is saved regardless. Auto move is started or stopped only after
        // FeatureHelpers has started.
        if(!FeatureHelpers.Instance.WasStarted)
        {
            return;
        }

        if(Settings.Get().Features.Anchor.EnableAutoMove)
        {
            FeatureHelpers.Instance.StartAnchorAutoMove();
        }
        else
        {
            FeatureHelpers.Instance.StopAnchorAutoMove();
        }
    }

    /// <summary>
    /// Null when no anchor visibility window is open. Only one is kept at a time.
    /// </summary>
    UI.Settings.Views.SubWindows.AnchorAppsVisibilityConfigWindow _AnchorVisibilityConfigWindow;

    /// <summary>
    /// True from Closing until Closed of the anchor visibility window.
    /// </summary>
    bool _AnchorVisibilityConfigCloseBeingRequested;
}
