using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using ColorPicker;
using ModernWpf.Controls;
using BriroTix;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using BriroTix.HotKeys;
namespace BriroTix.UI.Settings.Views.GettingStartedViews {
    /// <summary>
    /// SetTopView
    /// </summary>
    public partial class SetTopView : System.Windows.Controls.Page {
        
        
        private bool _isReady;
        
        private System.Windows.Window _parentWindow;
        
        private System.IntPtr _windowHandle;










        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                return AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private System.Windows.Media.Brush _defaultHotKeyForeground;
        
        public SetTopView() {
            this.InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            HighLightTopMostWinCheckbox.IsOn = BriroTix.Settings.Instance.Features.SetTop.HighLight;

            DisableTopMostWhenMaximizedSwitch.IsOn = BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized;

            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Instance.Features.SetTop.BorderThickness;
            UpdateBorderWidthText();
            UpdateBorderSimulator();

            ShowInToolbarCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(
                BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetTop
            );

            TopModeBorderColorPicker.SelectedColor = BriroTix.
                Settings.Instance.Features.SetTop.HighLightColor.AsWindowsMediaColor();

            if (_defaultHotKeyForeground == null)
                _defaultHotKeyForeground = HotKeySetTopEditControl.Foreground;

            HotKeySetTopEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop;
            HotKeysManager.CheckHotKeyAvailable(HotKeySetTopEditControl);

            // Get the parent window of this user control
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Get the native handle of the parent window
                _parentWindow = window;
                _windowHandle = new WindowInteropHelper(_parentWindow).EnsureHandle();
            }


            _isReady = true;
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _isReady = false;
        }
        
        private void UpdateBorderSimulator()
        {
            BorderSimulator.Visibility = BriroTix.Settings.Instance.Features.SetTop.HighLight
                ? Visibility.Visible
                : Visibility.Collapsed;
            BorderSimulator.BorderBrush = new System.Windows.Media.SolidColorBrush(
                BriroTix.Settings.Instance.Features.SetTop.HighLightColor.AsWindowsMediaColor()
            );
            BorderSimulator.BorderThickness = new Thickness(BriroTix.Settings.Instance.Features.SetTop.BorderThickness);
        }

        private void HighLightTopMostWinCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            BriroTix.Settings.Instance.Features.SetTop.HighLight = ((ToggleSwitch)sender).IsOn;

            //value should be opposite to value of "HighLightTopMostWinCheckbox.IsOn"
            BriroTix.Settings.Instance.Features.SetTop.ShowToggledHotKeyNotification = !((ToggleSwitch)sender)
                .IsOn;

            UpdateBorderSimulator();
            WindowManagement.WindowManager.ApplyHighlightOption();
        }

        private void DisableTopMostWhenMaximizedSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!SettingsWindow.PlanFeatureWarning(DisableTopMostWhenMaximizedSwitch.IsOn))
            {
                DisableTopMostWhenMaximizedSwitch.IsOn = false;
                return;
            }

            BriroTix.Settings.Instance.Features.SetTop.DisableWhenMaximized = ((ToggleSwitch)sender).IsOn;

            WindowManagement.WindowManager.ApplyDisableWhenMaximized();
        }

        private async void HotKeySetTopEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var result = await HotKeysManager.ResolveHotKeyConflictAsync(
                _windowHandle,
                HotKeySetTopEditControl,
                HotKeysManager.HotKeyAction.SetTop,
                BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop,
                new System.Collections.Generic.HashSet<HotKeysManager.HotKeyAction> { HotKeysManager.HotKeyAction.SetTop }
            );
            if (!result)
                return;

            HotKeySetTopEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = HotKeySetTopEditControl.HotKey;
        }

        private void EnsureHighLightEnabled()
        {
            if (!HighLightTopMostWinCheckbox.IsOn)
            {
                HighLightTopMostWinCheckbox.IsOn = true;
                BriroTix.Settings.Instance.Features.SetTop.HighLight = true;
            }
        }
        private void TopModeBorderColorPicker_ColorChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            EnsureHighLightEnabled();

            BriroTix.Settings.Instance.Features.SetTop.HighLightColor =
                new BriroTix.DataUnits.Color(TopModeBorderColorPicker.SelectedColor, true);

            UpdateBorderSimulator();
            WindowManagement.WindowManager.RefreshHighlights();
        }
        
        
        private void ClearHotKeyButton_Click(object sender, RoutedEventArgs e)
        {
            HotKeySetTopEditControl.HotKey = null;
            HotKeySetTopEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = null;
        }

        private void ShowInToolbarCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (ShowInToolbarCheckbox.IsOn)
            {
                BriroTix.Settings.Instance.ToolBar.AddMenuButton(BriroTix.Settings.
                    MainToolBarType.ToolbarMenuButtons.SetTop);
            }
            else
            {
                BriroTix.Settings.Instance.ToolBar.RemoveMenuButton(BriroTix.
                    Settings.MainToolBarType.ToolbarMenuButtons.SetTop);
            }

            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ReloadSettings), false);
        }

        private void ToolBarSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ToolBarView);
        }
        
        private void ProVersionMarker_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.LicenseView);
        }

        private void ResetBorderColorButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureHighLightEnabled();

            BriroTix.Settings.Instance.Features.SetTop.HighLightColor =
                new BriroTix.DataUnits.Color(255, 0, 0, 255);

            TopModeBorderColorPicker.SelectedColor = BriroTix.Settings.Instance.Features.SetTop.HighLightColor.AsWindowsMediaColor();

            UpdateBorderSimulator();
            WindowManagement.WindowManager.RefreshHighlights();
        }

        private void SetTopDefaultBorderWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isReady)
                return;

            EnsureHighLightEnabled();

            BriroTix.Settings.Instance.Features.SetTop.BorderThickness =
                Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);

            UpdateBorderWidthText();

            UpdateBorderSimulator();
            WindowManagement.WindowManager.RefreshHighlights();
        }

        private void UpdateBorderWidthText()
        {
            SetTopDefaultBorderWidthSliderText.Text = string.Format(
                "{0}", BriroTix.Settings.Instance.Features.SetTop.BorderThickness);
        }

        private void ResetBorderWidthButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureHighLightEnabled();

            BriroTix.Settings.Instance.Features.SetTop.BorderThickness = 2;

            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Instance.Features.SetTop.BorderThickness;

            UpdateBorderSimulator();
            UpdateBorderWidthText();
        }
    }
}
