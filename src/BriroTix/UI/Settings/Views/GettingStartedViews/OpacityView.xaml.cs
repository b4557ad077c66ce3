using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FontAwesome.WPF;
using ModernWpf.Controls;
using NLog;
using Views;
using BriroTix.HotKeys;
using Unclassified.TxLib;
using BriroTix;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using BriroTix.UI.Settings.Views;
using WindowManagement;

namespace BriroTix.UI.Settings.Views.GettingStartedViews;

public partial class OpacityView
{
    private bool isLoaded;
    private Brush defaultHotKeyForeground;
    private Window parentWindow;
    private nint parentWindowHandle;

    public Visibility ProVersionMarkerVisibility => AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Hidden : Visibility.Visible;
    
    private bool isFirstLoad = true;
    
    public OpacityView()
    {
        InitializeComponent();
    }

    private void Page_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The stored level is a byte from 0 to 255, while the slider runs from 0 to 1. For
        // example, 191 / 255.0 ≈ 0.749, which shows as 75%.
        DefaultOpacityLevelSlider.Value = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel / 255.0;
        this.UpdateOpacityPreview();

        // `??=` keeps the foreground from the first load. If a reload happens while a rejected key
        // is shown in red, red is not captured as the default.
        defaultHotKeyForeground ??= HotKeyOpacityEditControl.Foreground;
        
        HotKeyOpacityEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity;
        HotKeyClickThroughEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough;

        HotKeysManager.CheckHotKeyAvailable(HotKeyOpacityEditControl);
        HotKeysManager.CheckHotKeyAvailable(HotKeyClickThroughEditControl);
        ShowInToolbarCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Opacity);
        OpacityOnMouseAwayCheckbox.IsOn = BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove;
        
        // If no window is found, parentWindowHandle keeps its zero default, and that zero is
        // passed to the hot key check.
        var window = Window.GetWindow(this);
        if (window != null)
        {
            parentWindow = window;
            var windowHandle = new WindowInteropHelper(parentWindow);
            parentWindowHandle = windowHandle.EnsureHandle();
        }
        
        // This is set last so that the slider and toolbar handlers fired by the assignments above
        // return early and write nothing back.
        isLoaded = true;
    }

    private void Page_OnUnloaded(object sender, RoutedEventArgs e)
    {
        isLoaded = false;
    }

    private async void DefaultOpacityLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!isLoaded)
        {
            return;
        }

        this.UpdateOpacityPreview();

        if (AppCore.ShellApplication.GetAppInstance().CanLeaveUnsavedConfig(true))
        {
            // The cast truncates. For example, 0.5 * 255 = 127.5, which becomes 127.
            var newOpacityLevel = (byte)(DefaultOpacityLevelSlider.Value * 255);

            // Any result other than true, including null, rolls the slider back to the stored
            // level and saves nothing.
            if (await ConfirmDialogs.ConfirmDialog.ConfirmLowOpacityAsync(newOpacityLevel, Window.GetWindow(this)) != true)
            {
                // Clearing isLoaded stops the rollback assignment from re-entering this handler
                // and running the check again.
                isLoaded = false;
                DefaultOpacityLevelSlider.Value = BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel / 255.0;
                isLoaded = true;
                this.UpdateOpacityPreview();
                return;
            }

            BriroTix.Settings.Instance.Features.OpacityMode.OpacityLevel = newOpacityLevel;
            WindowManager.ApplyOpacityLevel();
        }
    }

    private void UpdateOpacityPreview()
    {
        // Rounds to a whole percent. For example, 0.749 becomes 75%.
        DefaultOpacityLevelSliderText.Text = string.Format("{0}%", (int)Math.Round(DefaultOpacityLevelSlider.Value * 100));
        NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
    }
    
    private void NotesWindowObject_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The preview goes opaque under the pointer only while the toggle is on; otherwise it
        // keeps the slider opacity.
        if (!OpacityOnMouseAwayCheckbox.IsOn)
        {
            return;
        }
        
        NotesWindowObject.Opacity = 1;
    }
    
    private void NotesWindowObject_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!OpacityOnMouseAwayCheckbox.IsOn)
        {
            return;
        }
        
        NotesWindowObject.Opacity = DefaultOpacityLevelSlider.Value;
    }
    
    private async Task<bool> CheckHotKeyAsync(HotKeyEditControl hotKeyEditControl, HotKeysManager.HotKeyAction actionId, DataUnits.HotKey savedHotKey)
    {
        // The action being checked is passed along with both actions this page edits.
        return await HotKeysManager.ResolveHotKeyConflictAsync(parentWindowHandle, hotKeyEditControl, actionId, savedHotKey, new()
        {
            HotKeysManager.HotKeyAction.Opacity,
            HotKeysManager.HotKeyAction.ClickThrough,
        });
    }
    
    private async void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e)
    {        
        // On failure, nothing is saved and the foreground is left as it is.
        if (!await CheckHotKeyAsync(HotKeyOpacityEditControl, HotKeysManager.HotKeyAction.Opacity, BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity))
        {
            return;
        }

        var hotKeySetting = HotKeyOpacityEditControl.HotKey;

        if (!HotKeysManager.IsHotKeyFreeForAction(HotKeysManager.HotKeyAction.Opacity, hotKeySetting))
        {
            // Red marks a rejected key, and the stored setting keeps its previous value. Only
            // clearing or a later accepted key restores the default colour.
            HotKeyOpacityEditControl.Foreground = Brushes.Red;
            AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("HotKey is not available"));
            return;
        }

        HotKeyOpacityEditControl.Foreground = defaultHotKeyForeground;
        BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = hotKeySetting;
    }
    
    private void ClearOpacityHotKeyButton_OnClick(object sender, RoutedEventArgs e)
    {
        HotKeyOpacityEditControl.HotKey = null;
        // Clearing also drops any red left from a rejected key and stores null.
        HotKeyOpacityEditControl.Foreground = defaultHotKeyForeground;
        BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = null;
    }

    private async void HotKeyClickThroughEditControl_OnHotKeyChanged(object sender, EventArgs e)
    {        
        if (!await CheckHotKeyAsync(HotKeyClickThroughEditControl, HotKeysManager.HotKeyAction.ClickThrough, BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough))
        {
            return;
        }

        var hotKeySetting = HotKeyClickThroughEditControl.HotKey;

        if (!HotKeysManager.IsHotKeyFreeForAction(HotKeysManager.HotKeyAction.ClickThrough, hotKeySetting))
        {
            HotKeyClickThroughEditControl.Foreground = Brushes.Red;
            AppCore.ShellApplication.GetNotifier().ShowWarning(Tx.T("HotKey is not available"));
            return;
        }

        HotKeyClickThroughEditControl.Foreground = defaultHotKeyForeground;
        BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough = hotKeySetting;
    }

    private void ClearClickThroughHotKeyButton_OnClick(object sender, RoutedEventArgs e)
    {
        HotKeyClickThroughEditControl.HotKey = null;
        HotKeyClickThroughEditControl.Foreground = defaultHotKeyForeground;
        BriroTix.Settings.Instance.HotKeys.ActiveWinSetClickThrough = null;
    }

    private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
    {
        // Without this guard, setting IsOn during load would add or remove the toolbar button.
        if (!isLoaded)
        {
            return;
        }
        
        if (ShowInToolbarCheckbox.IsOn)
        {
            BriroTix.Settings.Instance.ToolBar.AddMenuButton(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Opacity);
        }
        else
        {
            BriroTix.Settings.Instance.ToolBar.RemoveMenuButton(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Opacity);
        }

        // If n4m() returns null, no SettingChanged message is sent.
        AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings));
    }

    private void ToolBarSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(WindowView.ToolBarView);
    }
    
    private void FeaturesText_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(WindowView.FeaturesView);
    }
    
    private void ProVersionMarker_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AppCore.ShellApplication.GetAppInstance().ShowSettings(WindowView.LicenseView);
    }

    private void OpacityOnMouseAwayCheckbox_OnToggled(object sender, RoutedEventArgs e)
    {
        BriroTix.Settings.Instance.Features.OpacityMode.DisableWhenMouseAbove = OpacityOnMouseAwayCheckbox.IsOn;
        WindowManager.ApplyMouseAboveOpacity();
    }
}
