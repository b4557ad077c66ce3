using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using XamlAnimatedGif;
using System.Collections.Generic;
using BriroTix.DataUnits;
using BriroTix.HotKeys;
using BriroTix.UI.Settings;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Screen = System.Windows.Forms.Screen;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace BriroTix
{
    public partial class PipView
    {
        /// <summary>
        /// True only between Loaded and Unloaded. Toggle handlers save nothing while it is false.
        /// </summary>
        private bool _isSettingUI;
        private System.Windows.Media.Brush _hotKeyControlOriginalForeground;
        private BriroTix.Ui.Settings.Views.Windows.FeaturesView.PipConfigureAppsWindow _shrinkCropWindowPreview;
        private IntPtr _ownerWindowHandle;
        /// <summary>
        /// The PRO markers are collapsed for Pro licenses and visible otherwise.
        /// </summary>
        public Visibility ProVersionMarkerVisibility => AppCore.ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Collapsed : Visibility.Visible;

        public PipView()
        {
            this.InitializeComponent();
        }


        private void PipView_OnLoaded(object sender, RoutedEventArgs e)
        {
            EnableLivePreviewCheckbox.IsOn = Settings.Instance.Features.Shrink.EnableLivePreview;

            // This is deferred to idle priority because the GIF animator may not exist yet during
            // Loaded. If it is still null at that point, the call does nothing.
            Dispatcher.InvokeAsync(UpdateLivePreviewDemoGifVisibility, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            CropHideOriginalWindowCheckbox.IsOn = Settings.Instance.Features.Shrink.HideWindowWhenCropping;
            UpdateHideWindowWhenCroppingUi();

            EnableMouseInteractCheckbox.IsOn = Settings.Instance.Features.Shrink.EnableMouseInteract;
            EnableMouseInteractReadModeCheckbox.IsOn = Settings.Instance.Features.Shrink.EnableInteractReadMode;

            EnableAutoMoveCheckbox.IsOn = Settings.Instance.Features.Shrink.AutoPosition;

            EnableTitleBarCheckbox.IsOn = Settings.Instance.Features.Shrink.ShowTitlebar;
            UpdateTitlebarPreview();

            ShowPreviewOnMouseHoverCheckbox.IsOn = Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover;
            UpdateShowOnMouseHoverImage();

            ShowOriginalWindowCheckbox.IsOn = Settings.Instance.Features.Shrink.ShowOriginalWindow;
            UpdateShowOriginalWindowCheckboxImage();

            // The original brush is captured only once, before any failed hotkey can turn the
            // control red. Without the guard, a reload would record red as the original.
            if (this._hotKeyControlOriginalForeground == null)
            {
                this._hotKeyControlOriginalForeground = HotKeyShrinkEditControl.Foreground;
            }

            HotKeyShrinkEditControl.HotKey = Settings.Instance.HotKeys.ActiveWinShrink;
            HotKeyPipCropEditControl.HotKey = Settings.Instance.HotKeys.ActiveWinCrop;
            HotKeysManager.CheckHotKeyAvailable(this.HotKeyShrinkEditControl);
            HotKeysManager.CheckHotKeyAvailable(this.HotKeyPipCropEditControl);

            // Each switch reflects whether the toolbar's button list contains that entry.
            ShowInToolbarCheckbox.IsOn = Settings.Instance.ToolBar.MenuButtons.Contains(Settings.MainToolBarType.ToolbarMenuButtons.Shrink);
            ShowCropInToolbarCheckbox.IsOn = Settings.Instance.ToolBar.MenuButtons.Contains(Settings.MainToolBarType.ToolbarMenuButtons.Crop);

            var ownerWindow = Window.GetWindow(this);
            if (ownerWindow != null)
            {
                // EnsureHandle creates the native handle even if the window is not shown yet, and
                // that handle is passed to hotkey validation. With no owner window, the handle
                // stays IntPtr.Zero.
                this._ownerWindowHandle = new WindowInteropHelper(ownerWindow).EnsureHandle();
            }

            // The flag is raised only after every switch above has been set from settings.
            // Assigning IsOn raises Toggled, and each handler returns early while this is false,
            // so loading never writes settings back or runs a license check. Moving this line
            // earlier would do both.
            this._isSettingUI = true;
        }

        /// <summary>
        /// Clearing the flag means the next Loaded reapplies settings without triggering the
        /// handlers.
        /// </summary>
        private void PipView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            this._isSettingUI = false;
        }

        /// <summary>
        /// Exactly one of the two borders is outlined in the page foreground, marking the current
        /// state.
        /// </summary>
        private void UpdateHideWindowWhenCroppingUi()
        {
            if (CropHideOriginalWindowCheckbox.IsOn)
            {
                OffVsOnOnOption.BorderBrush = this.Foreground;
                OffVsOnOffOption.BorderBrush = null;
            }
            else
            {
                OffVsOnOnOption.BorderBrush = null;
                OffVsOnOffOption.BorderBrush = this.Foreground;
            }
        }

        private void TbHideOriginalWindowCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // This passes true whichever way the switch moves, while the other toggles pass their
            // new state. The border highlight below is refreshed even when nothing is saved.
            if (SettingsWindow.PlanFeatureWarning(true))
            {
                Settings.Instance.Features.Shrink.HideWindowWhenCropping = CropHideOriginalWindowCheckbox.IsOn;
            }

            UpdateHideWindowWhenCroppingUi();
        }

        /// <summary>
        /// The image URIs must name resources built into the application. A missing one makes the
        /// Uri load fail.
        /// </summary>
        private void UpdateShowOnMouseHoverImage()
        {
            if (ShowPreviewOnMouseHoverCheckbox.IsOn)
            {
                ShowShrinkPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_with_hover_preview.png"));
            }
            else
            {
                ShowShrinkPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo4_without_hover_preview.png"));
            }
        }

        private void UpdateTitlebarPreview()
        {
            if (EnableTitleBarCheckbox.IsOn)
            {
                TitlebarPreview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_with_titlebar.png"));
            }
            else
            {
                TitlebarPreview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_demo3_no_titlebar.png"));
            }
        }

        private void UpdateLivePreviewDemoGifVisibility()
        {
            Animator gifAnimator = AnimationBehavior.GetAnimator(this.LivePreviewDemoGif);
            if (gifAnimator == null) return;

            if (EnableLivePreviewCheckbox.IsOn)
            {
                gifAnimator.Play();
            }
            else
            {
                gifAnimator.Pause();
            }
        }

        private void EnableLivePreviewCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            this.UpdateLivePreviewDemoGifVisibility();

            // The GIF follows the switch before the license check, so it changes even when the
            // setting is not saved. The switch is not reverted here.
            if (!SettingsWindow.PlanFeatureWarning(EnableLivePreviewCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.EnableLivePreview = EnableLivePreviewCheckbox.IsOn;
            // The flag passed to UpdateShrinkPreviewMode differs per setting. Keep each handler's
            // value when copying one.
            WindowManagement.WindowManager.SetCompactMode(true);
        }


        /// <summary>
        /// Validation only considers the shrink and crop actions. A false result means the handler
        /// must stop without saving.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateHotKey(HotKeyEditControl hotKeyEditControl, HotKeysManager.HotKeyAction actionId, HotKey savedHotKey)
        {
            return await HotKeysManager.ResolveHotKeyConflictAsync(
                this._ownerWindowHandle,
                hotKeyEditControl,
                actionId,
                savedHotKey,
                new HashSet<HotKeysManager.HotKeyAction> { HotKeysManager.HotKeyAction.Shrink, HotKeysManager.HotKeyAction.CropInteractive }
            );
        }


        private async void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            if (!await ValidateHotKey(this.HotKeyShrinkEditControl, HotKeysManager.HotKeyAction.Shrink, Settings.Instance.HotKeys.ActiveWinShrink))
            {
                return;
            }

            // Changed

            HotKey newHotKey = this.HotKeyShrinkEditControl.HotKey;

            // On success, the normal colour is restored and the new key is saved. On failure, the
            // control turns red, the user is notified, and the saved hotkey is left unchanged.
            if (HotKeysManager.IsHotKeyFreeForAction(HotKeysManager.HotKeyAction.Shrink, newHotKey))
            {
                // Yay :)

                this.HotKeyShrinkEditControl.Foreground = this._hotKeyControlOriginalForeground;
                Settings.Instance.HotKeys.ActiveWinShrink = newHotKey;
            }
            else
            {
                // Nay...

                this.HotKeyShrinkEditControl.Foreground = System.Windows.Media.Brushes.Red;
                AppCore.ShellApplication.GetNotifier().ShowWarning(Unclassified.TxLib.Tx.T("HotKey is not available"), null, null, null);
            }
        }

        /// <summary>
        /// Clearing the hotkey also resets the colour so a red error state does not persist, and it
        /// stores null to mean no hotkey.
        /// </summary>
        private void BtnClearHotKey_OnClick(object sender, RoutedEventArgs e)
        {
            this.HotKeyShrinkEditControl.HotKey = null;
            this.HotKeyShrinkEditControl.Foreground = this._hotKeyControlOriginalForeground;
            Settings.Instance.HotKeys.ActiveWinShrink = null;
        }

        private async void HotKeyPipCropEditControl_OnHotKeyChanged(object sender, EventArgs e)
        {
            if (!await ValidateHotKey(this.HotKeyPipCropEditControl, HotKeysManager.HotKeyAction.CropInteractive, Settings.Instance.HotKeys.ActiveWinCrop))
            {
                return;
            }

            // Changed

            HotKey newHotKey = this.HotKeyPipCropEditControl.HotKey;

            // This works the same way as the shrink hotkey, but it stores the crop action.
            if (HotKeysManager.IsHotKeyFreeForAction(HotKeysManager.HotKeyAction.CropInteractive, newHotKey))
            {
                // Yay :)

                this.HotKeyPipCropEditControl.Foreground = this._hotKeyControlOriginalForeground;
                Settings.Instance.HotKeys.ActiveWinCrop = newHotKey;
            }
            else
            {
                // Nay...

                this.HotKeyPipCropEditControl.Foreground = System.Windows.Media.Brushes.Red;
                AppCore.ShellApplication.GetNotifier().ShowWarning(Unclassified.TxLib.Tx.T("HotKey is not available"), null, null, null);
            }
        }

        private void BtnClearHotKeyPipCrop_OnClick(object sender, RoutedEventArgs e)
        {
            this.HotKeyPipCropEditControl.HotKey = null;
            this.HotKeyPipCropEditControl.Foreground = this._hotKeyControlOriginalForeground;
            Settings.Instance.HotKeys.ActiveWinCrop = null;
        }

        private void ShowInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!_isSettingUI) return;

            if (ShowInToolbarCheckbox.IsOn)
            {
                Settings.Instance.ToolBar.AddMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Shrink);
            }
            else
            {
                Settings.Instance.ToolBar.RemoveMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Shrink);
            }

            // The toolbar is told to refresh after the list changes. The observer may be null, and
            // then only the setting changes.
            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ClearToolbarState), false);
        }

        private void ShowCropInToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!_isSettingUI) return;

            if (ShowCropInToolbarCheckbox.IsOn)
            {
                Settings.Instance.ToolBar.AddMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Crop);
            }
            else
            {
                Settings.Instance.ToolBar.RemoveMenuButton(Settings.MainToolBarType.ToolbarMenuButtons.Crop);
            }

            AppCore.ShellApplication.GetIpcServer()?.SendCommand(new IpcMessages.CommandMessage(IpcMessages.CommandType.ClearToolbarState), false);
        }

        private void ConfigureToolbarButton_OnClick(object sender, RoutedEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.ToolBarView);
        }

        private void EnableMouseInteractCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(EnableMouseInteractCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.EnableMouseInteract = EnableMouseInteractCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(false);
        }

        private void MouseInteractConfigureAppsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only one preview window can be open at a time. Clearing the field on Closed lets the
            // button open a new one.
            if (this._shrinkCropWindowPreview != null)
            {
                return;
            }

            this._shrinkCropWindowPreview = new BriroTix.Ui.Settings.Views.Windows.FeaturesView.PipConfigureAppsWindow
            {
                Owner = Window.GetWindow(this)
            };
            // The preview window can switch mouse interaction off. Because the page is loaded,
            // that raises Toggled and the handler saves false.
            this._shrinkCropWindowPreview.OnNoAppSelected = () =>
            {
                this.EnableMouseInteractCheckbox.IsOn = false;
            };
            this._shrinkCropWindowPreview.Closed += delegate
            {
                this._shrinkCropWindowPreview = null;
            };
            this._shrinkCropWindowPreview.Show();
        }

        private void EnableMouseInteractReadModeCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(EnableMouseInteractReadModeCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.EnableInteractReadMode = EnableMouseInteractReadModeCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(true);
        }

        private void EnableAutoMoveCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(EnableAutoMoveCheckbox.IsOn))
            {
                // This is the only toggle that flips its switch back when refused. Doing so raises
                // Toggled again, this time with the switch off.
                EnableAutoMoveCheckbox.IsOn = false;
                return;
            }

            Settings.Instance.Features.Shrink.AutoPosition = EnableAutoMoveCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(true);
        }

        private void EnableTitleBarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update UI

            UpdateTitlebarPreview();

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(EnableTitleBarCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.ShowTitlebar = EnableTitleBarCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(true);
        }

        private void ShowPreviewOnMouseHoverCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update UI

            UpdateShowOnMouseHoverImage();

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(ShowPreviewOnMouseHoverCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.ShowPreviewOnMouseHover = ShowPreviewOnMouseHoverCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(false);
        }

        private void UpdateShowOriginalWindowCheckboxImage()
        {
            if (ShowOriginalWindowCheckbox.IsOn)
            {
                ShowOriginalWindowCheckboxPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_show_original_window.png"));
            }
            else
            {
                ShowOriginalWindowCheckboxPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/quick_settings/pip_page/pip_hide_original_window.png"));
            }
        }

        private void ShowOriginalWindowCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!this._isSettingUI)
            {
                return;
            }

            // Update UI

            this.UpdateShowOriginalWindowCheckboxImage();

            // Update setting

            if (!SettingsWindow.PlanFeatureWarning(ShowOriginalWindowCheckbox.IsOn))
            {
                return;
            }

            Settings.Instance.Features.Shrink.ShowOriginalWindow = ShowOriginalWindowCheckbox.IsOn;
            WindowManagement.WindowManager.SetCompactMode(false);
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.FeaturesView);
        }

        private void ColorPickerPage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppCore.ShellApplication.GetAppInstance().ShowSettings(global::Views.WindowView.LicenseView);
        }
    }
}
