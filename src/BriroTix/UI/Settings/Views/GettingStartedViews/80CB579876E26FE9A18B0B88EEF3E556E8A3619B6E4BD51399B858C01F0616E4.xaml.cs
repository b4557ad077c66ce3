using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using BriroTix.HotKeys;

#pragma warning disable 1591

namespace BriroTix.UI.Settings.Views.GettingStartedViews {
    /// <summary>
    /// DarkModeView
    /// </summary>
    public partial class DarkModeView : System.Windows.Controls.Page {
        
        private bool _isReady;
        
        private System.Windows.Media.Brush _defaultHotKeyForeground;

        private System.IntPtr _windowHandle;

        


        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                return AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        
        public DarkModeView() {
            this.InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _defaultHotKeyForeground = HotKeyEditControl.Foreground;

            ShowInToolbarCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(
              BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetDark);

            HotKeyEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark;
            HotKeysManager.CheckHotKeyAvailable(HotKeyEditControl);
            FilterImages.IsOn = BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2;
            KeepColors.IsOn = BriroTix.Settings.Instance.Features.DarkMode.FixColors;
            AutoDisableWhenWindowDark.IsOn = BriroTix.Settings.Instance.Features.DarkMode.AutoDisable;

            // Get the parent window of this user control
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Get the native handle of the parent window
                _windowHandle = new WindowInteropHelper(window).EnsureHandle();
            }
            

            _isReady = true;
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _isReady = false;
        }

        private void ShowInToolbarCheckbox_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (ShowInToolbarCheckbox.IsOn)
            {
                BriroTix.Settings.Instance.ToolBar.AddMenuButton(BriroTix.
                    Settings.MainToolBarType.ToolbarMenuButtons.SetDark);
            }
            else
            {
                BriroTix.Settings.Instance.ToolBar.RemoveMenuButton(BriroTix.
                    Settings.MainToolBarType.ToolbarMenuButtons.SetDark);
            }

            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
        }

        private void ToolBarSettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ToolBarView);
        }

        private async void HotKeyEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var result = await HotKeysManager.ResolveHotKeyConflictAsync(
                     _windowHandle,
                     HotKeyEditControl,
                     HotKeysManager.HotKeyAction.Dark,
                     BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark,
                     new System.Collections.Generic.HashSet<HotKeysManager.HotKeyAction> { HotKeysManager.HotKeyAction.Dark }
                 );

            if (!result)
                return;

            HotKeyEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = HotKeyEditControl.HotKey;
        }

        private void ClearHotKeyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HotKeyEditControl.HotKey = null;
            HotKeyEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = null;
        }

        private void FilterImages_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!SettingsWindow.PlanFeatureWarning(FilterImages.IsOn))
            {
                FilterImages.IsOn = false;
                return;
            }

            BriroTix.Settings.Instance.Features.DarkMode.FilterImagesV2 = FilterImages.IsOn;
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
        }

        private void KeepColors_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!SettingsWindow.PlanFeatureWarning(KeepColors.IsOn))
            {
                KeepColors.IsOn = false;
                return;
            }

            BriroTix.Settings.Instance.Features.DarkMode.FixColors = KeepColors.IsOn;
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
        }

        private void AutoDisableWhenWindowDark_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!SettingsWindow.PlanFeatureWarning(AutoDisableWhenWindowDark.IsOn))
            {
                AutoDisableWhenWindowDark.IsOn = false;
                return;
            }

            BriroTix.Settings.Instance.Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
        }

        private void ProVersionMarker_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.LicenseView);
        }

        private void FeaturesLink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.FeaturesView);
        }
    }
}
