using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Unclassified.TxLib;
using BriroTix;
using WindowManagement;
using ScreenSide = Locations.PreferredSide;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using static BriroTix.HotKeys.HotKeysManager;
using static BriroTix.Settings.FeaturesType.AnchorType;

namespace BriroTix.Views.GettingStartedViews;

/// <summary>
/// Interaction logic for AnchorsView.xaml
/// </summary>
public partial class AnchorsView
{
    #region Fields

    /// <summary>
    /// Stays false until every control has been filled from settings, so the Toggled and
    /// SelectionChanged events raised by that filling are ignored and do not write back or ask for
    /// a pro check.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Captured once and reused to undo the red "not available" colour on the hotkey controls.
    /// </summary>
    private Brush? _hotKeyOriginalForeground;
    private Window? _settingsWindow;
    private nint _settingsWindowHandle;
    private  Window? _hotKeyWindow;
    private bool _hotKeyWindowCloseFlag;

    #endregion

    #region Public Properties

    /// <summary>
    /// Hidden rather than Collapsed, so the PRO markers still take up their space and the rows keep
    /// the same layout for every license.
    /// </summary>
    public Visibility ProVersionMarkerVisibility => AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Hidden : Visibility.Visible;

    #endregion

    #region Constructor

    public AnchorsView()
    {
        InitializeComponent();
    }

    #endregion

    #region UI Events

    /// <summary>
    /// Loads every control from the current settings, then sets _hasLoaded last so the change
    /// handlers only react to the user.
    /// </summary>
    private void _this_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Visual
        AnchorEnableByDefault.IsOn = Settings.Instance.Features.Anchor.Enabled;
        AnchorShowHoverPreview.IsOn = Settings.Instance.Features.Anchor.ShowPreviewOnMouseHover;
        UpdateShowHoverPreview();

        switch (Settings.Instance.Features.Anchor.AnchorMaxCount) {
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
            // 0 and any value outside 1 to 10 show as Unlimited; saving Unlimited writes 0.
            default: 
                MaximumAnchorsAmountCombobox.SelectedItem = UnlimitedAnchors;
                break;
        }

        // ??= keeps the colour from the first load, so a control left red by a failed hotkey is
        // not taken as the original on a later load.
        _hotKeyOriginalForeground ??= HotKeyToggleAnchorsHideEditControl.Foreground;
        HotKeyToggleAnchorsHideEditControl.HotKey = Settings.Instance.HotKeys.ToggleAnchorsHide;
        CheckHotKeyAvailable(HotKeyToggleAnchorsHideEditControl);
        HotKeyToggleAnchorForWindowEditControl.HotKey = Settings.Instance.HotKeys.ActiveWinSetAnchor;
        CheckHotKeyAvailable(HotKeyToggleAnchorForWindowEditControl);

        // The switch reflects whether the Anchor button is in the toolbar's button list, not a
        // separate flag.
        ShowInToolbarCheckbox.IsOn = Settings.Instance.ToolBar.MenuButtons.Contains(Settings.MainToolBarType.ToolbarMenuButtons.Anchor);
        
        // Hide The Control's Own Close Button
        AnchorsConfigurationsUserControlElement.CloseButton.Visibility = Visibility.Hidden;
        
        // Auto Move
        AnchorAutoMove.IsOn = Settings.Instance.Features.Anchor.EnableAutoMove;
        
        // Preferred Location
        var preferredLocation = Settings.Instance.Features.Anchor.PreferredLocation;
        // No default, so any other stored value keeps the None item that the XAML preselects.
        switch (preferredLocation)
        {
            case ScreenSide.None:
                AnchorNoneScreenItem.IsSelected = true;
                break;
            
            case ScreenSide.Left:
                AnchorLeftScreenItem.IsSelected = true;
                break;
            
            case ScreenSide.Right:
                AnchorRightScreenItem.IsSelected = true;
                break;
        }
        // Called directly because the SelectionChanged handler returns early while _hasLoaded is
        // false.
        UpdateImageBrushForPreferredLocationPreviewBasedOnSelectedItemOnly();
        
        // Context Menu Operations
        switch (Settings.Instance.Features.Anchor.RightClickOperation) {
            case ClickOperationType.OpenMenu: 
                AnchorRightClickOpenMenuItem.IsSelected = true;
                break;
            case ClickOperationType.MinimizeWindow: 
                AnchorRightClickMinimizeWinItem.IsSelected = true;
                break;
            case ClickOperationType.CloseWindow: 
                AnchorRightClickCloseWinItem.IsSelected = true;
                break;
        }
        
        // Middle Click Operations
        switch (Settings.Instance.Features.Anchor.MiddleClickOperation) {
            case ClickOperationType.None: 
                AnchorMiddleClickNoneItem.IsSelected = true;
                break;
            case ClickOperationType.MinimizeWindow: 
                AnchorMiddleClickMinimizeWinItem.IsSelected = true;
                break;
            case ClickOperationType.CloseWindow: 
                AnchorMiddleClickCloseWinItem.IsSelected = true;
                break;
        }

        UpdateAutoMoveSwitchBoxes();

        // Used For Quick Settings Child Windows
        var settingsWindow = Window.GetWindow(this);
        if (settingsWindow != null)
        {
            _settingsWindow = settingsWindow;
            _settingsWindow.Activated += _settingsWindow_OnActivated;
            // EnsureHandle creates the native handle even if the window is not shown yet, so the
            // hotkey conflict check has a handle to use. It stays 0 when the page is not hosted in
            // a window.
            _settingsWindowHandle = new WindowInteropHelper(_settingsWindow).EnsureHandle();
        }

        _hasLoaded = true;
    }

    /// <summary>
    /// Clearing _hasLoaded makes the next load fill the controls without saving. The Activated
    /// handler is removed because every load adds it again.
    /// </summary>
    private void _this_OnUnloaded(object sender, RoutedEventArgs e)
    {
        _hasLoaded = false;
        
        if (_settingsWindow == null) return;
        _settingsWindow.Activated -= _settingsWindow_OnActivated;
    }

    /// <summary>
    /// Settings Window Activated Event Handler, Cleanup Quick Settings Child Windows
    /// </summary>
    private void _settingsWindow_OnActivated(object? sender, EventArgs e)
    {
        // The hotkey window is closed when the settings window gets focus back, unless
        // _hotKeyWindowCloseFlag is set.
        if (_hotKeyWindow != null && !_hotKeyWindowCloseFlag)
        {
            _hotKeyWindow?.Close(); 
            _hotKeyWindow = null;
        }
    }

    /// <summary>
    /// Update The Toggle Hover Preview Image Brush
    /// </summary>
    private void UpdateShowHoverPreview()
    {
        string brushImageFilePath = AnchorShowHoverPreview.IsOn ? "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_hover_preview.png" : "pack://application:,,,/Resources/quick_settings/anchors_page/anchor_no_hover_preview.png";
        AnchorHoverPreview.Background = new ImageBrush
        {
            Stretch = Stretch.Fill,
            ImageSource = new BitmapImage(new Uri(brushImageFilePath, UriKind.Absolute))
        };
    }

    /// <summary>
    /// Update The Toggle Switch Border Based On State
    /// </summary>
    private void UpdateAutoMoveSwitchBoxes()
    {
        if (AnchorAutoMove.IsOn)
        {
            // The page Foreground is used so the border marking the active option matches the
            // theme text colour; null removes the border from the other option.
            OffVsOnOnOption.BorderBrush = Foreground;
            OffVsOnOffOption.BorderBrush = null;
        }
        else
        {
            OffVsOnOnOption.BorderBrush = null;
            OffVsOnOffOption.BorderBrush = Foreground;
        }
    }
    
    /// <summary>
    /// ONLY Update The Image Brush Based On The Selected Combobox Item
    /// </summary>
    private void UpdateImageBrushForPreferredLocationPreviewBasedOnSelectedItemOnly()
    {
        string brushImageFilePath;
        if (AnchorLeftScreenItem.IsSelected)
        {
            brushImageFilePath = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_left_side.png";
        }
        else if (AnchorRightScreenItem.IsSelected)
        {
            brushImageFilePath = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_right_side.png";
        }
        else
        {
            brushImageFilePath = "pack://application:,,,/Resources/quick_settings/anchors_page/anchors_center_side.png";
        }

        AnchorPreferredLocationPreview.Background = new ImageBrush
        {
            Stretch = Stretch.Fill,
            ImageSource = new BitmapImage(new Uri(brushImageFilePath, UriKind.Absolute))
        };
    }
    
    #endregion

    #region UI Events

    /// <summary>
    /// Turning the switch off here raises Toggled again with IsOn false, so this handler runs a
    /// second time.
    /// </summary>
    private void AnchorEnableByDefault_OnToggled(object sender, RoutedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        // The current state is passed to the pro check, and a failed check forces the switch back
        // off.
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(AnchorEnableByDefault.IsOn)) {
	        AnchorEnableByDefault.IsOn = false;
	        return;
        }
        
        Settings.Instance.Features.Anchor.Enabled = AnchorEnableByDefault.IsOn;
        if (Settings.Instance.Features.Anchor.Enabled) {
            // Enabling shows the anchors at once and disabling hides them, with no restart needed.
            WindowManager.EnableAnchors(false);
        }
        else {
            WindowManager.DisableAnchors();
        }
    }

    private void AnchorShowHoverPreview_OnToggled(object sender, RoutedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        // The picture is updated before the pro check, so it follows the switch even when the
        // setting is not saved.
        UpdateShowHoverPreview();
        
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(AnchorShowHoverPreview.IsOn)) return;
        
        Settings.Instance.Features.Anchor.ShowPreviewOnMouseHover = AnchorShowHoverPreview.IsOn;
    }

    private void MaximumAnchorsAmountComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        // Without pro nothing is saved; the stored count stays as it was.
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) return;

        if (UnlimitedAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 0;
        }
        else if (OneAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 1;
        }
        else if (TwoAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 2;
        }
        else if (ThreeAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 3;
        }
        else if (FourAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 4;
        }
        else if (FiveAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 5;
        }
        else if (SixAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 6;
        }
        else if (SevenAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 7;
        }
        else if (EightAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 8;
        }
        else if (NineAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 9;
        }
        else if (TenAnchors.IsSelected)
        {
            Settings.Instance.Features.Anchor.AnchorMaxCount = 10;
        }
    }
    
    private async void HotKeyToggleAnchorsHideEditControl_OnHotKeyChanged(object sender, EventArgs e)
    {
        // The current saved hotkey and both anchor actions on this page are passed, so the new key
        // is checked against them. A false result stops the handler with nothing saved.
        if (!await ResolveHotKeyConflictAsync(_settingsWindowHandle, HotKeyToggleAnchorsHideEditControl, HotKeyAction.ToggleAnchorsHide, Settings.Instance.HotKeys.ToggleAnchorsHide, [HotKeyAction.ToggleAnchorsHide, HotKeyAction.Anchor])) return;
        
        // Availability is checked without pro, so the red colour and toast still show; only the
        // save depends on pro.
        if (IsHotKeyFreeForAction(HotKeyAction.ToggleAnchorsHide, HotKeyToggleAnchorsHideEditControl.HotKey))
        {
            HotKeyToggleAnchorsHideEditControl.Foreground = _hotKeyOriginalForeground;
            if (BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) Settings.Instance.HotKeys.ToggleAnchorsHide = HotKeyToggleAnchorsHideEditControl.HotKey;
        }
        else
        {
            HotKeyToggleAnchorsHideEditControl.Foreground = Brushes.Red;
            AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("HotKey is not available"));
        }
    }

    /// <summary>
    /// Clearing is saved at once, with no pro check and no _hasLoaded guard.
    /// </summary>
    private void HotKeyToggleAnchorClearEditControl_OnClick(object sender, RoutedEventArgs e)
    {
        HotKeyToggleAnchorsHideEditControl.HotKey = null;
        HotKeyToggleAnchorsHideEditControl.Foreground = _hotKeyOriginalForeground;
        Settings.Instance.HotKeys.ToggleAnchorsHide = null;
    }
    
    private async void HotKeyToggleAnchorForWindowEditControl_OnHotKeyChanged(object sender, EventArgs e)
    {
        if (!await ResolveHotKeyConflictAsync(_settingsWindowHandle, HotKeyToggleAnchorForWindowEditControl, HotKeyAction.Anchor, Settings.Instance.HotKeys.ActiveWinSetAnchor, [HotKeyAction.ToggleAnchorsHide, HotKeyAction.Anchor])) return;
        
        if (IsHotKeyFreeForAction(HotKeyAction.Anchor, HotKeyToggleAnchorForWindowEditControl.HotKey))
        {
            HotKeyToggleAnchorForWindowEditControl.Foreground = _hotKeyOriginalForeground;
            if (BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) Settings.Instance.HotKeys.ActiveWinSetAnchor = HotKeyToggleAnchorForWindowEditControl.HotKey;
        }
        else
        {
            HotKeyToggleAnchorForWindowEditControl.Foreground = Brushes.Red;
            AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("HotKey is not available"));
        }
    }

    private void HotKeyToggleAnchorForWindowClearEditControl_OnClick(object sender, RoutedEventArgs e)
    {
        HotKeyToggleAnchorForWindowEditControl.HotKey = null;
        HotKeyToggleAnchorForWindowEditControl.Foreground = _hotKeyOriginalForeground;
        Settings.Instance.HotKeys.ActiveWinSetAnchor = null;
    }

    private void ShowInToolbarCheckbox_Toggled(object sender, RoutedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;

        if (ShowInToolbarCheckbox.IsOn)
        {
            Settings.Instance.ToolBar.AddMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Anchor);
        }
        else
        {
            Settings.Instance.ToolBar.RemoveMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Anchor);
        }
        // The toolbar is rebuilt so the button appears or disappears at once; it is skipped when
        // no toolbar exists.
        AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
    }
    
    private void GoToToolbarPage_OnHyperlinkClick(object sender, RoutedEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ToolBarView);
    }
    
    private void LearnMoreButton_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.FeaturesView);
    }

    private void ProVersionMarker_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.LicenseView);
    }

    private void AutoMoveToggleSwitch_OnToggled(object sender, RoutedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;

        // The Off/On boxes follow the switch before the pro check, even if the setting is not
        // saved.
        UpdateAutoMoveSwitchBoxes();
        
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) return;
        
        Settings.Instance.Features.Anchor.EnableAutoMove = AnchorAutoMove.IsOn;
        // The setting is saved first. The auto mover is only started or stopped while anchors are
        // loaded.
        if (!WindowManager.HasAnchoredWindows()) return;
        
        if (Settings.Instance.Features.Anchor.EnableAutoMove)
        {
            WindowManager.UpdateAnchorIcons();
        }
        else
        {
            WindowManager.ResetAnchorIcons();
        }
    }
    
    /// <summary>
    /// The preview picture changes before the pro check, so it shows the chosen side even when
    /// nothing is saved.
    /// </summary>
    private void AnchorPreferenceComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        // Sync Image Brush ASAP
        UpdateImageBrushForPreferredLocationPreviewBasedOnSelectedItemOnly();

        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) return;
        
        if (AnchorNoneScreenItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.None;
        }
        else if (AnchorLeftScreenItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.Left;
        }
        else if (AnchorRightScreenItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.PreferredLocation = ScreenSide.Right;
        }

        // Anchors Already Loaded Up?
        if (!WindowManager.HasAnchoredWindows()) return;
        
        // Anchors are hidden and shown again so they are placed on the newly chosen side.
        WindowManager.DisableAnchors();
        WindowManager.EnableAnchors(false);
    }
    
    private void OnRightClickOperation_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        // The setting is only written after the pro check passes. A selection with no matching
        // item leaves it unchanged.
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) return;
        
        if (AnchorRightClickOpenMenuItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.OpenMenu;
        }
        else if (AnchorRightClickMinimizeWinItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.MinimizeWindow;
        }
        else if (AnchorRightClickCloseWinItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.RightClickOperation = ClickOperationType.CloseWindow;
        }
    }
    
    private void OnMiddleClickOperation_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UI Still Loading
        if (!_hasLoaded) return;
        
        if (!BriroTix.UI.Settings.SettingsWindow.PlanFeatureWarning(true)) return;
        
        if (AnchorMiddleClickNoneItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.None;
        }
        else if (AnchorMiddleClickMinimizeWinItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.MinimizeWindow;
        }
        else if (AnchorMiddleClickCloseWinItem.IsSelected)
        {
            Settings.Instance.Features.Anchor.MiddleClickOperation = ClickOperationType.CloseWindow;
        }
    }

    #endregion
}
