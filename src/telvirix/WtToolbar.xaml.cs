using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Unclassified.TxLib;
using SourceChord.FluentWPF;
using AppCore;
using WindowManagement;
using Platform;
using ActionQueue;
using Views;
using Wpf.Helpers;
using WpfExtensions;
using BriroTix.ToolBar;
using ConfirmDialogs;
using Settings = BriroTix.Settings;
using ToolbarMenuButtons = BriroTix.Settings.MainToolBarType.ToolbarMenuButtons;
using ToolbarThemeType = BriroTix.Settings.MainToolBarType.ToolbarThemeType;

namespace telvirix
{
    public partial class WtToolbar : AcrylicWindow
    {
        private static readonly Logging.AppLogger Log = new Logging.AppLogger("5W6KP");

        private readonly DispatcherTimer MouseLeaveTimer;
        
        /// <summary>
        /// Invoked from HideToolbar.
        /// </summary>
        private readonly Action OnCloseCallback = null;
        private readonly bool StandAlone;

        private readonly DispatcherTimer SetDarkModeMouseEnterTimer;
        private readonly DispatcherTimer GlassBoxesHideTimer;
        private readonly DispatcherTimer GlassUpdatedTimer;
        private readonly DispatcherTimer OpacityPopupTimer;
        private readonly DispatcherTimer SetTopPopupShowTimer;
        private readonly DispatcherTimer SetTopPopupHideTimer;
        private readonly DispatcherTimer OpacityElevatedTimer;
        private readonly DispatcherTimer MouseInteractPopupHideTimer;
        private readonly DispatcherTimer CropPopupTimer;
        private readonly DispatcherTimer ShrinkPopupTimer;

        /// <summary>
        /// The ...MenuOpened flags mirror the popups' IsOpen. The opacity, set-top, glass and dark
        /// flags keep the toolbar from auto-hiding, and several handlers ignore input while their
        /// flag is false.
        /// </summary>
        private bool _glassMenuOpened = false;
        private int _lastMouseX;
        private int _lastMouseY;
        private int _lastWindowX;
        private int _lastWindowY;
        private bool _opacityMenuOpened = false;
        private bool _setTopMenuOpened;
        private bool _expanded = false;
        private bool _setDarkPressed;
        private bool _glassPressed;
        private bool _opacityPressed;
        private bool _shrinkPressed;
        private bool _mouseInteractPressed;
        private bool _shrinkCropPressed;
        private bool _setTopPressed;
        private bool _anchorPressed;
        private bool _setDarkModeMenuOpened;
        private bool _cropMenuOpened;
        private bool _shrinkMenuOpened;
        private Style _defaultStyle;
        private Style _pressedStyle;
        private WindowManagement.ManagedWindow _currentWindowItem;
        
        private readonly nint _windowHandle;

        private bool _shouldShowGlassButton = true;
        private bool _shouldShowOpacityButton = true;
        private bool _shouldShowSetDarkButton = true;
        private bool _shouldShowSetTopButton = true;
        private bool _shouldShowAnchorButton = true;
        private bool _shouldShowShrinkButton = true;
        private bool _shouldShowShrinkWitCropButton = true;
        /// <summary>
        /// -1 means the width has not been measured yet.
        /// </summary>
        private double _toolbarWidth = -1;

        public WtToolbar(bool standAlone = false, Action onCloseCallback = null)
        {
            Log.Info("Creating WTToolBar UI");
            InitializeComponent();

            OnCloseCallback = onCloseCallback;

            _currentWindowItem = null;
            if (!standAlone)
            {
                Topmost = true;
            }

            StandAlone = standAlone;

            // Creates the native handle before the window is shown, so the Alt+Tab and
            // window-style changes below act on it immediately.
            _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            
            WindowNative.SetToolWindowStyle(Handle);
            MouseLeaveTimer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(500)};
            
            // Only an attached toolbar hides itself when the pointer leaves. In standalone mode
            // the timer has no Tick handler, and ToolbarMouseEntered/Left return early.
            if (!standAlone)
            {
                MouseLeaveTimer.Tick += MouseLeaveTimerTick;
            }
            else
            {
                // A standalone toolbar is neither topmost nor auto-hidden. Its sliders start from
                // the global feature settings.
                WindowNative.SetWindowStyle(Handle, 0x40000000u); // WS_CHILD
                SetOpacityValue(Settings.Instance.Features.OpacityMode.OpacityLevel, true);
                
                UpdateBlurSliderLabel(Settings.Instance.Features.GlassMode.BlurLevel);
                UpdateBlurSlider(Settings.Instance.Features.GlassMode.BlurLevel);

                UpdateBackgroundSliderLabel(Settings.Instance.Features.GlassMode.BackgroundLevel, backgroundLevelPercentage);
                UpdateBackgroundLevelSlider(Settings.Instance.Features.GlassMode.BackgroundLevel, backgroundSlider);
                UpdateBackgroundSliderLabel(Settings.Instance.Features.GlassMode.ImagesLevel, imagesLevelPercentage);
                UpdateBackgroundLevelSlider(Settings.Instance.Features.GlassMode.ImagesLevel, imagesLevelSlider);
                UpdateBackgroundSliderLabel(Settings.Instance.Features.GlassMode.TextsLevel, textsLevelPercentage);
                UpdateBackgroundLevelSlider(Settings.Instance.Features.GlassMode.TextsLevel, textsLevelSlider);
            }

            // Each popup has one 500 ms timer used in both directions. Hovering the button while
            // the popup is closed starts it to open the popup. Leaving the button or popup while
            // open starts it to close the popup, and entering the popup stops it. The tick toggles
            // the popup and stops the timer. Set-top instead uses separate show (1 s) and hide
            // timers.
            OpacityPopupTimer = new DispatcherTimer();
            OpacityPopupTimer.Tick += OpacityPopupTimerElapsed;
            OpacityPopupTimer.Interval = TimeSpan.FromMilliseconds(500);

            SetTopPopupShowTimer = new DispatcherTimer();
            SetTopPopupShowTimer.Tick += SetTopPopupShowTimerElapsed;
            SetTopPopupShowTimer.Interval = TimeSpan.FromMilliseconds(1000);

            SetTopPopupHideTimer = new DispatcherTimer();
            SetTopPopupHideTimer.Tick += SetTopPopupHideTimerElapsed;
            SetTopPopupHideTimer.Interval = TimeSpan.FromMilliseconds(500);

            // OpacityElevatedTimer and GlassUpdatedTimer are not hover timers; they debounce
            // slider changes for items whose Elevated() is false.
            OpacityElevatedTimer = new DispatcherTimer();
            OpacityElevatedTimer.Tick += OpacityElevatedTimerElapsed;
            OpacityElevatedTimer.Interval = TimeSpan.FromMilliseconds(500);

            SetDarkModeMouseEnterTimer = new DispatcherTimer();
            SetDarkModeMouseEnterTimer.Tick += SetDarkModeMouseEnterTimerElapsed;
            SetDarkModeMouseEnterTimer.Interval = TimeSpan.FromMilliseconds(500);

            GlassBoxesHideTimer = new DispatcherTimer();
            GlassBoxesHideTimer.Tick += GlassBoxesHideTimerElapsed;
            GlassBoxesHideTimer.Interval = TimeSpan.FromMilliseconds(500);

            GlassUpdatedTimer = new DispatcherTimer();
            GlassUpdatedTimer.Tick += GlassUpdatedTimerElapsed;
            GlassUpdatedTimer.Interval = TimeSpan.FromMilliseconds(500);

            ShrinkPopupTimer = new DispatcherTimer();
            ShrinkPopupTimer.Tick += ShrinkPopupTimerElapsed;
            ShrinkPopupTimer.Interval = TimeSpan.FromMilliseconds(500);

            MouseInteractPopupHideTimer = new DispatcherTimer();
            MouseInteractPopupHideTimer.Tick += MouseInteractPopupTimerElapsed;
            MouseInteractPopupHideTimer.Interval = TimeSpan.FromMilliseconds(500);

            CropPopupTimer = new DispatcherTimer();
            CropPopupTimer.Tick += CropPopupTimerElapsed;
            CropPopupTimer.Interval = TimeSpan.FromMilliseconds(500);

            ApplyToolbarTheme();
        }

        public WindowManagement.ManagedWindow CurrentWindowItem
        {
            get => _currentWindowItem;
            set => ChangeCurrentWindowItem(value);
        }

        public bool ToolbarShown { get; set; }

        /// <summary>
        /// Selects which pointer region MouseLeaveTimerTick uses to keep the toolbar visible.
        /// </summary>
        public bool ShownOnTitleBar { get; set; }

        public nint Handle => _windowHandle;

        /// <summary>
        /// Compared directly with mouse-hook positions and screen work areas, so these three are in
        /// that coordinate space, not WPF units.
        /// </summary>
        public double CurrentWindowItemLeft { get; set; }

        public double CurrentWindowItemRight { get; set; }

        public double CurrentWindowItemTop { get; set; }

        /// <summary>
        /// Unscaled by PositionToolbar before being assigned to Top.
        /// </summary>
        public double ToolbarTop { get; set; }

        private bool HasCroppedWindow => CurrentWindowItem?.ParentWindow() != null;

        /// <summary>
        /// True for a separate cropped window, or when the item itself is shrunk. The second test
        /// dereferences _currentWindowItem, so an item is required when there is no cropped window.
        /// </summary>
        private bool IsWindowShrunk => HasCroppedWindow || _currentWindowItem.IsShrunk();

        /// <summary>
        /// With a cropped window, that window's crop state decides. Otherwise the item's own crop
        /// state counts only while the item is shrunk, and a missing state counts as not cropped.
        /// </summary>
        private bool IsCropActive
        {
            get
            {
                if (!HasCroppedWindow)
                {
                    if (_currentWindowItem?.IsShrunk() ?? false)
                    {
                        return _currentWindowItem.ShrinkSession()?.IsCropped() == true;
                    }

                    return false;
                }

                return CurrentWindowItem.ParentWindow().ShrinkSession().IsCropped();
            }
        }

        /// <summary>
        /// The crop button is always allowed for a cropped window; otherwise only when it is
        /// configured.
        /// </summary>
        private bool CanShowCropButton => HasCroppedWindow || _shouldShowShrinkWitCropButton;

        #region Popups

        private void ToggleInteractPopup()
        {
            interactPopup.IsOpen = !interactPopup.IsOpen;
            _cropMenuOpened = interactPopup.IsOpen;
            MouseInteractPopupHideTimer.Stop();
        }

        private void ToggleCropPopup()
        {
            shrinkCropPopup.IsOpen = !shrinkCropPopup.IsOpen;
            _cropMenuOpened = shrinkCropPopup.IsOpen;
            CropPopupTimer.Stop();
        }

        private void ToggleShrinkPopup()
        {
            shrinkPopup.IsOpen = !shrinkPopup.IsOpen;
            _shrinkMenuOpened = shrinkPopup.IsOpen;
            // Show-original and auto-move apply only to a separate cropped window. The crop
            // checkbox appears only when there is no cropped window and the crop button is not
            // configured, so crop is offered in one place, not two.
            WindowExtensions.SetVisible(shrinkShowOriginalWindow, HasCroppedWindow);
            WindowExtensions.SetVisible(shrinkAutoMoveCheckbox, HasCroppedWindow);
            WindowExtensions.SetVisible(shrinkSetCropStateCheckbox, !HasCroppedWindow && !_shouldShowShrinkWitCropButton);
            ShrinkPopupTimer.Stop();
        }

        #endregion

        #region DarkMode

        private void ToggleSetDarkPopup()
        {
            darkModePopup.IsOpen = !darkModePopup.IsOpen;
            _setDarkModeMenuOpened = darkModePopup.IsOpen;
            SetDarkModeMouseEnterTimer.Stop();
        }

        private void DarkModeButtonToggle_MouseEntered(object sender, MouseEventArgs e)
        {
            if (darkModePopup.IsOpen)
            {
                return;
            }

            SetDarkModeMouseEnterTimer.Start();
        }

        private void DarkModeButtonToggle_MouseLeave(object sender, MouseEventArgs e)
        {
            if (darkModePopup.IsOpen)
            {
                SetDarkModeMouseEnterTimer.Start();
            }
            else
            {
                SetDarkModeMouseEnterTimer.Stop();
            }
        }

        private void DarkModePopup_MouseEnter(object sender, MouseEventArgs e)
        {
            SetDarkModeMouseEnterTimer.Stop();
        }

        private void DarkModePopup_MouseLeave(object sender, MouseEventArgs e)
        {
            SetDarkModeMouseEnterTimer.Start();
        }

        #endregion DarkMode

        #region Toolbar stuff

        public void ApplyToolbarTheme()
        {
            // Themes other than Default apply only when activated or in standalone instances.
            SetTheme(ShellApplication.GetActivationManager().IsTopmost() || StandAlone
                ? Settings.Instance.ToolBar.Theme
                : ToolbarThemeType.DefaultTheme);

            var menuButtons = Settings.Instance.ToolBar.MenuButtons;

            // Every configurable button and flag is reset first, then enabled from the configured
            // list. An empty list hides them all, duplicates are harmless and unlisted values are
            // ignored. The interact button has no list entry; UpdateVisibleButtons shows it only
            // for cropped windows.
            glassButton.Visibility = Visibility.Collapsed;
            anchorButton.Visibility = Visibility.Collapsed;
            opacityButton.Visibility = Visibility.Collapsed;
            setTopButton.Visibility = Visibility.Collapsed;
            setDarkButton.Visibility = Visibility.Collapsed;
            shrinkCropButton.Visibility = Visibility.Collapsed;
            shrinkMouseInteractButton.Visibility = Visibility.Collapsed;
            shrinkButton.Visibility = Visibility.Collapsed;

            _shouldShowSetTopButton = false;
            _shouldShowAnchorButton = false;
            _shouldShowOpacityButton = false;
            _shouldShowShrinkButton = false;
            _shouldShowShrinkWitCropButton = false;
            _shouldShowSetDarkButton = false;
            _shouldShowGlassButton = false;

            foreach (var menuButton in menuButtons)
            {
                Button button = null;
                switch (menuButton)
                {
                    case ToolbarMenuButtons.SetTop:
                        button = setTopButton;
                        _shouldShowSetTopButton = true;
                        break;
                    case ToolbarMenuButtons.Anchor:
                        button = anchorButton;
                        _shouldShowAnchorButton = true;
                        break;
                    case ToolbarMenuButtons.Opacity:
                        button = opacityButton;
                        _shouldShowOpacityButton = true;
                        break;
                    case ToolbarMenuButtons.Shrink:
                        button = shrinkButton;
                        _shouldShowShrinkButton = true;
                        break;
                    case ToolbarMenuButtons.Crop:
                        button = shrinkCropButton;
                        _shouldShowShrinkWitCropButton = true;
                        break;
                    case ToolbarMenuButtons.SetDark:
                        button = setDarkButton;
                        _shouldShowSetDarkButton = true;
                        break;
                    case ToolbarMenuButtons.Glass:
                        button = glassButton;
                        _shouldShowGlassButton = true;
                        break;
                }

                if (button != null)
                {
                    button.Visibility = Visibility.Visible;
                }
            }

            // The button set changed, so the cached width is unknown until the next size change or
            // positioning.
            _toolbarWidth = -1;
            UpdateTooltips();
        }

        public void UpdateTooltips()
        {
            SetTooltip(ref shrinkButton, Settings.Instance.HotKeys.ActiveWinShrink?.ToString(), 1000);
            SetTooltip(ref shrinkMouseInteractButton, Settings.Instance.HotKeys.ActiveShrinkMouseInteract?.ToString(), 1000);
            SetTooltip(ref shrinkCropButton, Settings.Instance.HotKeys.ActiveWinCrop?.ToString(), 1000);
            SetTooltip(ref setDarkButton, Settings.Instance.HotKeys.ActiveWinSetDark?.ToString(), 1000);
            SetTooltip(ref setTopButton, Settings.Instance.HotKeys.ActiveWinSetTop?.ToString(), 1000);
            SetTooltip(ref opacityButton, Settings.Instance.HotKeys.ActiveWinSetOpacity?.ToString(), 1000);
            SetTooltip(ref glassButton, Settings.Instance.HotKeys.ActiveWinSetGlass?.ToString(), 1000);
            UpdateAnchorTooltip();
        }

        private void UpdateAnchorTooltip()
        {
            // Skipped while the anchor button is not configured, which leaves any earlier tooltip
            // in place.
            if (!_shouldShowAnchorButton)
            {
                return;
            }

            var initialShowDelay = 1000;
            var tooltip = new StringBuilder();
            if (Settings.Instance.HotKeys.ActiveWinSetAnchor != null)
            {
                tooltip.Append(Settings.Instance.HotKeys.ActiveWinSetAnchor);
            }

            // When anchoring hides the toolbar, a hint is appended and the tooltip shows with no
            // delay.
            if ((_currentWindowItem?.IsAnchored() ?? false) && !WindowManager.IsAnchorEnabled())
            {
                if (tooltip.Length > 0)
                {
                    tooltip.Append(" ");
                }

                tooltip.Append(Tx.T("_Hidden_ reenable to show_"));
                initialShowDelay = 0;
            }

            SetTooltip(ref anchorButton, tooltip.Length > 0 ? tooltip.ToString() : null, initialShowDelay);
        }

        private void SetTooltip(ref Button button, string tooltip, int initialShowDelay = 1000)
        {
            // Text and initial delay are set only when the text differs, so an unchanged text
            // keeps its old delay. null removes the tooltip.
            if (tooltip != null)
            {
                if (button.ToolTip == null || (string)button.ToolTip != tooltip)
                {
                    button.ToolTip = tooltip;
                    ToolTipService.SetInitialShowDelay(button, initialShowDelay);
                }
            }
            else if (button.ToolTip != null)
            {
                button.ToolTip = null;
            }
        }

        private void UpdateVisibleButtons()
        {
            UpdateRequiresElevatedNote();
            // For a separate cropped window, dark and glass are hidden and shrink and crop are
            // shown regardless of the configured buttons. The interact button appears only when
            // the crop state supports mouse interaction. Each toggle state is refreshed before its
            // button is made visible.
            if (HasCroppedWindow)
            {
                WindowExtensions.SetVisible(setDarkButton, false);
                WindowExtensions.SetVisible(glassButton, false);
                if (CurrentWindowItem.ParentWindow().ShrinkSession()?.IsLivePreview() ?? false)
                {
                    WindowExtensions.SetVisible(shrinkMouseInteractButton, true);
                    UpdateMouseInteractButtonToggleState();
                }
                else
                {
                    WindowExtensions.SetVisible(shrinkMouseInteractButton, false);
                }

                UpdateShrinkButtonToggleState();
                WindowExtensions.SetVisible(shrinkButton, true);
                UpdateShrinkWithCropButtonToggleState();
                WindowExtensions.SetVisible(shrinkCropButton, true);
            }
            else
            {
                // Without a cropped window, visibility follows the configured flags.
                WindowExtensions.SetVisible(shrinkMouseInteractButton, false);
                if (_shouldShowSetDarkButton)
                {
                    UpdateSetDarkButtonToggleState();
                }
                WindowExtensions.SetVisible(setDarkButton, _shouldShowSetDarkButton);
                if (_shouldShowGlassButton)
                {
                    UpdateGlassButtonState();
                }
                WindowExtensions.SetVisible(glassButton, _shouldShowGlassButton);
                if (_shouldShowShrinkButton)
                {
                    UpdateShrinkButtonToggleState();
                }
                WindowExtensions.SetVisible(shrinkButton, _shouldShowShrinkButton);
                if (_shouldShowShrinkWitCropButton)
                {
                    UpdateShrinkWithCropButtonToggleState();
                }
                WindowExtensions.SetVisible(shrinkCropButton, _shouldShowShrinkWitCropButton);
            }

            // Refreshed in both cases, and each of these dereferences the current window item.
            UpdateTopMostButtonToggleState();
            UpdateAnchorButtonToggleState();
            UpdateOpacityButtonToggleState();
        }

        private void ChangeCurrentWindowItem(WindowManagement.ManagedWindow windowItem)
        {
            // Assigning the same instance again does not refresh the buttons.
            if (ReferenceEquals(_currentWindowItem, windowItem))
            {
                return;
            }

            _currentWindowItem = windowItem;
            UpdateVisibleButtons();
        }

        private void DarkModeConvertImagesCheckbox(object sender, RoutedEventArgs e)
        {
            Log.Info("Enable/Disable dark mode filter images event");
            // Ignored unless the dark popup is flagged open; only ToggleSetDarkPopup sets that
            // flag.
            if (!_setDarkModeMenuOpened)
            {
                return;
            }

            if (darkModeFilterImagesCheckbox.IsChecked == true)
            {
                // Without activation the box is unchecked again and the Pro-only dialog shown instead.
                if (!ShellApplication.GetActivationManager().IsTopmost())
                {
                    darkModeFilterImagesCheckbox.IsChecked = false;
                    ConfirmDialog.ShowProOnlyDialog();
                    return;
                }
                
                // Both branches show the dark button pressed.
                SetDarkPressedState(true);
                _currentWindowItem?.RequestFilterImages(true);
            }
            else
            {
                SetDarkPressedState(true);
                _currentWindowItem?.RequestFilterImages(false);
            }
        }

        private void FilterImagesCheckbox(object sender, RoutedEventArgs e)
        {
            // Gated by the glass popup flag, like the glass sliders. The image and text sliders
            // are shown only while filter images is on.
            if (!_glassMenuOpened)
            {
                return;
            }

            if (_currentWindowItem == null)
            {
                return;
            }
            _currentWindowItem.SetGlassFilterImages(filterImagesCheckbox.IsChecked == true);
            WindowExtensions.SetVisible(FilterImagesContainer, filterImagesCheckbox.IsChecked == true);
        }

        private void DarkModeKeepColorsCheckbox(object sender, RoutedEventArgs e)
        {
            Log.Info("Enable/Disable dark mode keep colors event");
            if (!_setDarkModeMenuOpened)
            {
                return;
            }

            if (darkModeKeepColorsCheckbox.IsChecked == true)
            {
                if (!ShellApplication.GetActivationManager().IsTopmost())
                {
                    darkModeKeepColorsCheckbox.IsChecked = false;
                    ConfirmDialog.ShowProOnlyDialog();
                    return;
                }
                
                SetDarkPressedState(true);
                _currentWindowItem?.RequestFixColors(true);
            }
            else
            {
                SetDarkPressedState(true);
                _currentWindowItem?.RequestFixColors(false);
            }
        }

        private void PositionToolbar()
        {
            // Width is scaled into the same space as CurrentWindowItemLeft/Right and the screen
            // work area. The result is unscaled again before being assigned to Left and Top.
            _toolbarWidth = WpfHelpers.DipsToPixelsX(Width);
            // Centres the toolbar over the window. Example: left 100, right 900 and width 200 give
            // 100 + 400 - 100 = 400. The int cast truncates toward zero.
            var newLeft = (int) (CurrentWindowItemLeft + (CurrentWindowItemRight - CurrentWindowItemLeft) / 2 - _toolbarWidth / 2);

            if (CurrentWindowItem != null && CurrentWindowItem.Handle() != IntPtr.Zero)
            {
                // Clamps to the work area of the window's screen. The left edge is tested first,
                // so a toolbar wider than the work area is pinned to the left. With no window
                // item, or a zero handle, the centred value is used unchanged.
                if (newLeft < CurrentWindowItem.MonitorItem().Info.WorkArea.Left)
                {
                    newLeft = CurrentWindowItem.MonitorItem().Info.WorkArea.Left;
                }
                else if (newLeft + _toolbarWidth > CurrentWindowItem.MonitorItem().Info.WorkArea.Right)
                {
                    newLeft = CurrentWindowItem.MonitorItem().Info.WorkArea.Right - (int) _toolbarWidth;
                }
            }

            Left = WpfHelpers.ToDipX(newLeft);
            Top = WpfHelpers.ToDipY(ToolbarTop);
        }

        private void ToolbarSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _toolbarWidth = WpfHelpers.DipsToPixelsX(Width);
        }

        private void ToolbarIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            if (Visibility == Visibility.Visible)
            {
                return;
            }
            _toolbarWidth = Width;
        }

        private void ExpandToolbar()
        {
            if (!StandAlone)
            {
                // Delete is offered only when the item has a saved configuration; in standalone
                // mode the visibility is left unchanged.
                deleteWinConfigButton.Visibility = CurrentWindowItem.HasSavedSettings()
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            extraOptions.Visibility = Visibility.Visible;
            // ScaleY -1 flips the expand icon.
            expandOptionsButtonScaleTransform.ScaleY = -1;
            _expanded = true;
        }

        private void CollapseToolbar()
        {
            extraOptions.Visibility = Visibility.Collapsed;
            expandOptionsButtonScaleTransform.ScaleY = 1;
            _expanded = false;
        }

        /**
         * Toggle the extra options when the expand icon is clicked.
         */
        private void ToggleExtraOptions(object sender, MouseButtonEventArgs e)
        {
            if (_expanded)
            {
                CollapseToolbar();
            }
            else
            {
                ExpandToolbar();
            }
        }

        #endregion

        #region Common Window functions

        private void SaveConfigurationButtonClicked(object sender, RoutedEventArgs e)
        {
            Log.Info("Save windowItem configuration event");
            if (!StandAlone)
            {
                CurrentWindowItem.SaveWindowConfig();
            }
            
            // In standalone mode only the button changes.
            deleteWinConfigButton.Visibility = Visibility.Visible;
        }
        
        private void DeleteConfigurationButtonClicked(object sender, RoutedEventArgs e)
        {
            Log.Info("Delete window configuration event");
            if (!StandAlone)
            {
                CurrentWindowItem.DeleteWindowConfig();
            }
            
            deleteWinConfigButton.Visibility = Visibility.Collapsed;
        }

        private void ToolbarConfigButtonClicked(object sender, RoutedEventArgs e)
        {
            Log.Info("Open toolbar settings event");
            if (StandAlone)
            {
                return;
            }

            // In the elevated helper, which runs the toolbar pipe server, the normal instance is
            // asked to open the toolbar page; otherwise it opens here.
            if (WindowManager.GetToolbarHelper() == null)
            {
                ShellApplication.GetAppInstance().ShowSettings(WindowView.ToolBarView);
            }
            else
            {
                WindowManager.GetToolbarHelper().SendCommand(new BriroTix.ToolBar.ToolbarEventArgs { OpenToolbarSettings = true }, false);
            }
        }

        #endregion

        #region Size and position

        public void BringToTop()
        {
            // -1 is HWND_TOPMOST. This raises the toolbar into the topmost band without
            // activating, moving or resizing it.
            WindowNative.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                WindowNative.SetWindowPosFlags.SWP_NOACTIVATE | WindowNative.SetWindowPosFlags.SWP_NOMOVE |
                WindowNative.SetWindowPosFlags.SWP_NOSIZE);
        }

        #endregion

        #region Out of active area processing

        public void ShowToolbar()
        {
            // Requires a current window item; it is dereferenced here and in the idle callback.
            if (_expanded)
            {
                CollapseToolbar();
            }
            UpdateVisibleButtons();
            Visibility = Visibility.Visible;
            BringToTop();
            MouseLeaveTimer.Start();
            // Baseline for MouseLeaveTimerTick. If the window's position differs from these values
            // on a later tick, the toolbar hides.
            _lastMouseX = WindowManager.CursorTracker.GetPoint().X;
            _lastMouseY = WindowManager.CursorTracker.GetPoint().Y;
            _lastWindowX = _currentWindowItem.X;
            _lastWindowY = _currentWindowItem.Top();

            // Positioning waits for ApplicationIdle, so layout has run after UpdateVisibleButtons
            // and the visibility change. The SizeToContent width read by PositionToolbar then
            // reflects the buttons now shown. ToolbarShown only becomes true here; until then the
            // opacity slider handler ignores value changes.
            Dispatcher.InvokeAsync(() =>
            {
                PositionToolbar();
                ToolbarShown = true;
                CurrentWindowItem.ActivateParentWindow();
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Moves the toolbar off screen and hides it.
        /// </summary>
        public void HideToolbar()
        {
            // Moved to the far corner of the virtual screen as well as hidden. OnCloseCallback
            // runs on every hide, including the automatic ones from the leave timer.
            Left = SystemParameters.VirtualScreenWidth;
            Top = SystemParameters.VirtualScreenHeight;
            Visibility = Visibility.Hidden;
            ToolbarShown = false;
            OnCloseCallback?.Invoke();
        }

        private void MouseLeaveTimerTick(object sender, EventArgs e)
        {
            // Hides the toolbar once the target window has moved since the last tick, or has been
            // hidden. Only a window that stays still and visible gets the pointer checks below.
            if (_currentWindowItem.X == _lastWindowX &&
                _currentWindowItem.Top() == _lastWindowY &&
                CurrentWindowItem.IsVisible())
            {
                // Compared against the previous tick, after which the baseline moves forward. So
                // this means "moved during the last interval", not "moved since the toolbar was
                // shown".
                var mouseMoved = _lastMouseX != WindowManager.CursorTracker.GetPoint().X ||
                                 _lastMouseY != WindowManager.CursorTracker.GetPoint().Y;
                _lastMouseX = WindowManager.CursorTracker.GetPoint().X;
                _lastMouseY = WindowManager.CursorTracker.GetPoint().Y;

                // While one of these four popups is open, the tick returns without hiding the
                // toolbar or restarting the timer. The timer keeps running, so the check repeats
                // every 500 ms until the popup closes. The shrink, crop and interact popups are
                // not in this list; instead they stop MouseLeaveTimer while the pointer is over
                // them.
                if (_opacityMenuOpened || _setTopMenuOpened || _glassMenuOpened || _setDarkModeMenuOpened)
                {
                    return;
                }

                if (ShownOnTitleBar)
                {
                    // In title-bar mode the toolbar stays while the pointer is in the vertical
                    // band from the brirotix to 4 px below ToolbarTop. The pointer must also
                    // either have moved during the last interval or lie within the window's
                    // horizontal span. A pointer resting still outside that span hides the toolbar
                    // on the next tick.
                    if (WindowManager.CursorTracker.GetPoint().Y >= CurrentWindowItemTop &&
                        WindowManager.CursorTracker.GetPoint().Y <= ToolbarTop + 4 &&
                        (mouseMoved ||
                         (WindowManager.CursorTracker.GetPoint().X >= CurrentWindowItemLeft &&
                          WindowManager.CursorTracker.GetPoint().X <= CurrentWindowItemRight)))
                    {
                        // Stop then Start restarts the 500 ms interval from now.
                        MouseLeaveTimer.Stop();
                        MouseLeaveTimer.Start();
                        return;
                    }
                }
                else if (CurrentWindowItem.IsCursorOverTitle() ||
                         (WindowManager.CursorTracker.GetPoint().X >= CurrentWindowItemLeft - WindowManager.GetScaledBorderWidth() / 2.0 &&
                          WindowManager.CursorTracker.GetPoint().X <= CurrentWindowItemRight + WindowManager.GetScaledBorderWidth() / 2.0 &&
                          WindowManager.CursorTracker.GetPoint().Y >= _currentWindowItem.Top() &&
                          WindowManager.CursorTracker.GetPoint().Y <= Top * (WpfHelpers.Dpi / 96.0) + Height * 0.1 * (WpfHelpers.Dpi / 96.0)))
                {
                    MouseLeaveTimer.Stop();
                    MouseLeaveTimer.Start();
                    return;
                }
            }

            // Reached when the window moved, was hidden, or the pointer left the band.
            HideToolbar();
            MouseLeaveTimer.Stop();
        }

        private void ToolbarMouseEntered(object sender, MouseEventArgs e)
        {
            if (StandAlone)
            {
                return;
            }

            // Entering the toolbar cancels any pending hide.
            MouseLeaveTimer.Stop();
        }

        private void ToolbarMouseLeft(object sender, MouseEventArgs e)
        {
            if (StandAlone)
            {
                return;
            }

            // Leaving restarts the 500 ms check in MouseLeaveTimerTick.
            MouseLeaveTimer.Start();
        }

        #endregion

        #region Theme

        public void SetTheme(ToolbarThemeType themeType)
        {
            var themeToApply = themeType switch
            {
                ToolbarThemeType.FluentBlue => FindResource("FluentBlueTheme") as Style,
                ToolbarThemeType.FluentWhiteGray => FindResource("FluentWhiteGray") as Style,
                ToolbarThemeType.FluentGrayFull => FindResource("FluentGrayFull") as Style,
                ToolbarThemeType.FluentBluePink => FindResource("FluentBluePink_English") as Style,
                ToolbarThemeType.FluentDarkBorder => FindResource("FluentDarkBorder_English") as Style,
                _ => FindResource("DefaultTheme") as Style
            };

            // FindResource throws for a missing key, so null here means the resource found is not
            // a Style.
            if (themeToApply is null)
            {
                Log.ErrorAndNotify("Failed to load the theme. The resource not found.", false);
                return;
            }

            if (themeToApply != Style)
            {
                Style = themeToApply;
            }
            else
            {
                Log.Info("The theme is already in use");
            }

            // Looked up after Style is assigned, so the lookup sees the newly applied theme.
            // Buttons are restyled only when either resolved instance differs, and each keeps its
            // pressed state.
            var defaultStyle = FindResource("SoftButtonStyle") as Style;
            var pressedStyle = FindResource("SoftSelectedButtonStyle") as Style;

            if (!ReferenceEquals(_defaultStyle, defaultStyle) ||
                !ReferenceEquals(_pressedStyle, pressedStyle))
            {
                _defaultStyle = defaultStyle;
                _pressedStyle = pressedStyle;

                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
                UpdateToolbarButtonTheme(shrinkCropButton, _shrinkCropPressed);
                UpdateToolbarButtonTheme(shrinkMouseInteractButton, _mouseInteractPressed);
                UpdateToolbarButtonTheme(setTopButton, _setTopPressed);
                UpdateToolbarButtonTheme(anchorButton, _anchorPressed);
                UpdateToolbarButtonTheme(setDarkButton, _setDarkPressed);
                UpdateToolbarButtonTheme(opacityButton, _opacityPressed);
                UpdateToolbarButtonTheme(glassButton, _glassPressed);
            }
        }

        private void UpdateToolbarButtonTheme(Button button, bool pressed)
        {
            // A no-op when the button already has the target style, so callers can repeat it
            // freely.
            var targetStyle = pressed ? _pressedStyle : _defaultStyle;
            if (ReferenceEquals(button.Style, targetStyle))
            {
                return;
            }

            button.Style = targetStyle;
        }

        #endregion

        #region Set dark

        public void SetDarkPressedState(bool value)
        {
            // A no-op when the state is unchanged.
            if (_setDarkPressed == value)
            {
                return;
            }

            _setDarkPressed = value;
            UpdateToolbarButtonTheme(setDarkButton, value);
        }

        private void UpdateSetDarkButtonToggleState()
        {
            SetDarkPressedState(_currentWindowItem.IsDarkModeActive());
            darkModeFilterImagesCheckbox.IsChecked = CurrentWindowItem.FilterImages();
            darkModeKeepColorsCheckbox.IsChecked = CurrentWindowItem.FixColors();
        }

        private void SetDarkButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _setDarkPressed = !_setDarkPressed;
                UpdateToolbarButtonTheme(setDarkButton, _setDarkPressed);
                return;
            }

            // The button is pressed before the window item reports back; WindowDarkModeFailed
            // reverts it.
            if (!_setDarkPressed)
            {
                SetDarkPressedState(true);
                _currentWindowItem.EnableDarkMode(WindowDarkModeSet, WindowDarkModeFailed, true, false);
            }
            else
            {
                SetDarkPressedState(false);
                _currentWindowItem.DisableDarkMode(null, true);
            }
        }

        private void WindowDarkModeSet()
        {
            // Dark, opacity and glass exclude each other on the toolbar: when one succeeds, the
            // other two buttons are shown unpressed. The update is queued on the UI thread at idle
            // priority, and the toolbar is raised afterwards.
            QueueManager.EnsureRunInUiThread(() =>
            {
                ActivateOpacityMode(false);
                ActivateGlassMode(false);
                BringToTop();
            }, "PS8XQ", false, DispatcherPriority.ApplicationIdle);
        }

        private void WindowDarkModeFailed()
        {
            QueueManager.EnsureRunInUiThread(() => SetDarkPressedState(false), "TCYJS", false, DispatcherPriority.ApplicationIdle);
        }

        private void SetDarkModeMouseEnterTimerElapsed(object sender, EventArgs e)
        {
            // Opens or closes the dark popup after the hover delay, then stops until the next
            // enter or leave.
            ToggleSetDarkPopup();
            SetDarkModeMouseEnterTimer.Stop();
        }

        #endregion

        #region Shrink

        private void UpdateRequiresElevatedNote()
        {
            // The note shows when the item's Elevated() is false, or its cropped window's
            // Elevated() is false. With no item it is hidden.
            if (_currentWindowItem == null)
            {
                requiresElevatedNote.Visibility = Visibility.Collapsed;
                return;
            }
            
            if (!_currentWindowItem.HasElevatedAccess())
            {
                requiresElevatedNote.Visibility = Visibility.Visible;
                return;
            }

            if (_currentWindowItem.ParentWindow()?.HasElevatedAccess() == false)
            {
                requiresElevatedNote.Visibility = Visibility.Visible;
                return;
            }
            
            requiresElevatedNote.Visibility = Visibility.Collapsed;
        }

        private void UpdateShrinkButtonToggleState()
        {
            if (_shrinkPressed != IsWindowShrunk)
            {
                _shrinkPressed = IsWindowShrunk;
                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
            }

            // For a cropped window, the popup mirrors its auto-move and show-original state.
            // Otherwise the crop box reflects crop mode or a cropped window, and the update-crop
            // box appears only while the crop box is checked.
            if (HasCroppedWindow)
            {
                shrinkAutoMoveCheckbox.IsChecked = CurrentWindowItem.ParentWindow().ShrinkSession().IsAutoMoveEnabled();
                shrinkShowOriginalWindow.IsChecked = CurrentWindowItem.ParentWindow().ShrinkSession().KeepsOriginalVisible();
                shrinkButtonCropUpdateCropCheckbox.Visibility = Visibility.Collapsed;
            }
            else
            {
                shrinkSetCropStateCheckbox.IsChecked = _currentWindowItem.IsCropEnabled() ||
                                                       _currentWindowItem.IsCropInEffect();
                
                if (shrinkSetCropStateCheckbox.IsChecked == true)
                {
                    shrinkButtonCropUpdateCropCheckbox.IsChecked = _currentWindowItem.IsCropInEffect();
                    shrinkButtonCropUpdateCropCheckbox.Visibility = Visibility.Visible;
                }
                else
                {
                    shrinkButtonCropUpdateCropCheckbox.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        private void UpdateMouseInteractButtonToggleState()
        {
            // The interact button is pressed while the cropped window passes input through. With
            // no cropped window every value here reads false.
            var inputInterceptionOn = _currentWindowItem.ParentWindow()?.ShrinkSession().IsInteractive() ?? false;
            
            if (_mouseInteractPressed != inputInterceptionOn)
            {
                _mouseInteractPressed = inputInterceptionOn;
                UpdateToolbarButtonTheme(shrinkMouseInteractButton, _mouseInteractPressed);
            }
            
            shrinkSmartDragCheckbox.IsChecked = _currentWindowItem.ParentWindow()?.ShrinkSession().IsDragOnNonTextEnabled() ?? false;
            shrinkInteractReadModeCheckbox.IsChecked = _currentWindowItem.ParentWindow()?.ShrinkSession().IsInteractReadMode() ?? false;
        }
        
        private void UpdateShrinkWithCropButtonToggleState()
        {
            var croppedEnabled = _currentWindowItem.IsCropEnabled();
            if (_shrinkCropPressed != croppedEnabled)
            {
                _shrinkCropPressed = croppedEnabled;
                UpdateToolbarButtonTheme(shrinkCropButton, _shrinkCropPressed);
            }

            // The checkboxes are refreshed only while their buttons are visible; hidden ones keep
            // their earlier values.
            if (shrinkCropButton.Visibility == Visibility.Visible)
            {
                shrinkCropUpdateCropCheckbox.IsChecked = _currentWindowItem.IsCropInEffect();
            }

            if (shrinkButton.Visibility == Visibility.Visible)
            {
                shrinkSetCropStateCheckbox.IsChecked = _currentWindowItem.IsCropInEffect();
            }
        }

        /**
         * Called When the shrink button is clicked.
         */
        private void ToggleShrinkModeButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _shrinkPressed = !_shrinkPressed;
                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
                return;
            }

            // Unshrinking acts on the separate cropped window when there is one, otherwise on the
            // item itself. The second argument is true only for a cropped window whose original is
            // not being shown.
            if (IsWindowShrunk)
            {
                (_currentWindowItem.ParentWindow() ?? _currentWindowItem).UnshrinkWindow(null,
                    HasCroppedWindow && !_currentWindowItem.ParentWindow().ShrinkSession().KeepsOriginalVisible(), true);

                if (HasCroppedWindow)
                {
                    // It's cropped, so the toolbar must be hidden
                    HideToolbar();
                    // Buttons are not reset on this path; ShowToolbar refreshes them through
                    // UpdateVisibleButtons the next time the toolbar appears.
                    return;
                }

                _shrinkPressed = false;
                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
                
                if (CanShowCropButton)
                {
                    _shrinkCropPressed = false;
                    UpdateToolbarButtonTheme(shrinkCropButton, _shrinkCropPressed);
                }
            }
            else
            {
                // Pressed before the shrink completes; WindowShrinkFailed reverts it on the UI
                // thread.
                _shrinkPressed = true;
                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
                _currentWindowItem.ShrinkWindow2(WindowShrinked, WindowShrinkFailed, false, false);
            }
        }

        private void WindowShrinked()
        {
            // When the shrink was started with a crop request, the crop button is also shown
            // pressed, but only if it can be shown.
            if (_currentWindowItem.ShrinkSession().HasCropState() && CanShowCropButton)
            {
                _shrinkCropPressed = true;
                UpdateToolbarButtonTheme(shrinkCropButton, _shrinkCropPressed);
            }
            
            if (_currentWindowItem.ShrinkSession().IsOriginalHidden())
            {
                QueueManager.EnsureRunInUiThread(async () =>
                {
                    // Force Toolbar to hide, 500 ms later without blocking the UI thread
                    await Task.Delay(500);
                    HideToolbar();
                }, "KXFBH", false, DispatcherPriority.ApplicationIdle);
            }
        }

        /**
         * When the window shrink process has failed.
         */
        private void WindowShrinkFailed(string error)
        {
            Log.ErrorAndNotify(error, false);
            QueueManager.EnsureRunInUiThread(() =>
            {
                _shrinkPressed = false;
                UpdateToolbarButtonTheme(shrinkButton, _shrinkPressed);
            }, "VI0HM", false, DispatcherPriority.ApplicationIdle);
        }

        /**
         * Toggle mouse interaction when the mouse intercept button is clicked.
         */
        private void DisableShrinkWindowMouseInteractButtonClicked(object sender, RoutedEventArgs e)
        {
            if (_mouseInteractPressed)
            {
                // Does nothing without a cropped window or crop state. The pressed state changes
                // only in the callbacks.
                _currentWindowItem.ParentWindow()?.ShrinkSession()?.DisableMouseInteract(MouseInteractionDisabled);
            }
            else
            {
                _currentWindowItem.ParentWindow()?.ShrinkSession()?.EnableMouseInteract(MouseInteractionEnabled, null);
            }
        }

        private void MouseInteractionDisabled()
        {
            UpdateToolbarButtonTheme(shrinkMouseInteractButton, false);
            _mouseInteractPressed = false;
        }
        
        private void MouseInteractionEnabled()
        {
            UpdateToolbarButtonTheme(shrinkMouseInteractButton, true);
            _mouseInteractPressed = true;
        }

        /**
         * Update cropping when Auto Move is updated.
         */
        private void UpdateAutoMoveCropState(object sender, RoutedEventArgs e)
        {
            if (CurrentWindowItem.ParentWindow() == null)
            {
                return;
            }
            
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                e.Handled = true;
                return;
            }

            if (shrinkAutoMoveCheckbox.IsChecked == true)
            {
                CurrentWindowItem.ParentWindow().ShrinkSession().EnableAutoPosition();
            }
            else
            {
                CurrentWindowItem.ParentWindow().ShrinkSession().DisableAutoPosition();
            }
        }

        private void SetCropStateCheckboxClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                // Standalone toolbars have no window item to crop.
                return;
            }

            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            // After toggling, the update-crop box in the shrink popup is cleared, and shown only
            // while crop is checked.
            ToggleCrop(CropStateChangedFromShrinkPopup);
        }

        private void CropStateChangedFromShrinkPopup()
        {
            shrinkButtonCropUpdateCropCheckbox.IsChecked = false;
            WindowExtensions.SetVisible(shrinkButtonCropUpdateCropCheckbox, shrinkSetCropStateCheckbox.IsChecked == true);
        }

        private void ShowOriginalWindowCheckboxClicked(object sender, RoutedEventArgs e)
        {
            if (CurrentWindowItem.ParentWindow() == null)
            {
                return;
            }

            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                e.Handled = true;
                return;
            }

            if (shrinkShowOriginalWindow.IsChecked == true)
            {
                CurrentWindowItem.ParentWindow().ShrinkSession().EnableShowOriginalWindow();
            }
            else
            {
                CurrentWindowItem.ParentWindow().ShrinkSession().DisableShowOriginalWindow();
            }
        }

        private void ShrinkPopupMouseLeft(object sender, MouseEventArgs e)
        {
            // Leaving this popup also restarts the toolbar's leave timer, and entering stops it.
            // So the toolbar stays up while the pointer is inside the popup; the crop and interact
            // popups do the same.
            ShrinkPopupTimer.Start();
            MouseLeaveTimer.Start();
        }

        private void ShrinkPopupMouseEntered(object sender, MouseEventArgs e)
        {
            ShrinkPopupTimer.Stop();
            MouseLeaveTimer.Stop();
        }

        /**
         * Shrink button mouse enter event.
         * Show popup when the mouse hovers long enough over the button.
         */
        private void ShrinkButtonMouseEntered(object sender, MouseEventArgs e)
        {
            if (shrinkPopup.IsOpen)
            {
                return;
            }

            // With no cropped window and a crop button configured, ToggleShrinkPopup would hide
            // show-original, auto-move and crop. So hovering does not open the popup in that case.
            if (!HasCroppedWindow && _shouldShowShrinkWitCropButton)
            {
                return;
            }
            
            ShrinkPopupTimer.Start();
        }

        /**
         * Shrink button mouse left event.
         */
        private void ShrinkButtonMouseLeft(object sender, MouseEventArgs e)
        {
            if (shrinkPopup.IsOpen)
            {
                ShrinkPopupTimer.Start();
                return;
            }

            ShrinkPopupTimer.Stop();
        }

        private void ShrinkPopupTimerElapsed(object sender, EventArgs e)
        {
            ToggleShrinkPopup();
            ShrinkPopupTimer.Stop();
        }

        #endregion

        #region Opacity

        private void SetOpacityValue(byte newValue, bool updateSlider)
        {
            // Byte to percent: 128 gives 50%, 255 gives 100%, 0 gives 0%.
            var opacityPercent = (int)Math.Round(newValue / 255.0 * 100);
            opacitySliderLabel.Text = $"{opacityPercent}%";
            if (updateSlider)
            {
                opacitySlider.Value = newValue / 255.0;
            }
        }
        
        private void ActivateOpacityMode(bool value)
        {
            if (_opacityPressed == value)
            {
                return;
            }
            
            _opacityPressed = value;
            UpdateToolbarButtonTheme(opacityButton, value);
        }

        private void UpdateOpacityCheckboxes()
        {
            // Click-through and transparent-on-mouse-away exclude each other: whichever is checked
            // disables the other box. If both are checked, click-through is tested first, so the
            // mouse-away box is the one disabled.
            if (opacityClickThroughCheckbox.IsChecked == true)
            {
                opacityOnMouseAwayCheckbox.IsEnabled = false;
                return;
            }
            if (opacityOnMouseAwayCheckbox.IsChecked == true)
            {
                opacityClickThroughCheckbox.IsEnabled = false;
                return;
            }

            opacityClickThroughCheckbox.IsEnabled = true;
            opacityOnMouseAwayCheckbox.IsEnabled = true;
        }

        private void UpdateOpacityButtonToggleState()
        {
            if (_shouldShowOpacityButton)
            {
                // Hidden only when the item reports no opacity support. With no item, ?. yields
                // null rather than false, so the button stays visible. Standalone always shows it.
                if (!StandAlone && CurrentWindowItem?.SupportsOpacity() == false)
                {
                    opacityButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    opacityButton.Visibility = Visibility.Visible;
                }
            }

            ActivateOpacityMode(_currentWindowItem.IsOpacityEnabled());
            if (opacityClickThroughCheckbox.IsChecked != _currentWindowItem.IsClickThroughEnabled())
            {
                opacityClickThroughCheckbox.IsChecked = _currentWindowItem.IsClickThroughEnabled();
            }
            if (opacityOnMouseAwayCheckbox.IsChecked != _currentWindowItem.DisableOpacityWhenMouseAbove())
            {
                opacityOnMouseAwayCheckbox.IsChecked = _currentWindowItem.DisableOpacityWhenMouseAbove();
            }
            UpdateOpacityCheckboxes();

            // 255 means the window is currently opaque. The slider then shows the configured
            // default level instead of 100%.
            if (_currentWindowItem.OpacityLevel() < 255)
            {
                SetOpacityValue(_currentWindowItem.OpacityLevel(), true);
            }
            else
            {
                SetOpacityValue(Settings.Instance.Features.OpacityMode.OpacityLevel, true);
            }
        }

        /**
         * The opacity button is clicked.
         */
        private void OpacityButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _opacityPressed = !_opacityPressed;
                UpdateToolbarButtonTheme(opacityButton, _opacityPressed);
                return;
            }

            if (!_opacityPressed)
            {
                ActivateOpacityMode(true);
                _currentWindowItem.EnableOpacity(OpacitySet, OpacitySetFailed);
            }
            else
            {
                ActivateOpacityMode(false);
                _currentWindowItem.DisableOpacity(null, true);
            }
        }

        private void OpacitySet()
        {
            QueueManager.EnsureRunInUiThread(() =>
            {
                SetDarkPressedState(false);
                ActivateGlassMode(false);
                BringToTop();
            }, "9TPKL", false, DispatcherPriority.ApplicationIdle);
        }

        private void OpacitySetFailed()
        {
            QueueManager.EnsureRunInUiThread(() => ActivateOpacityMode(false), "7W3CV", false, DispatcherPriority.ApplicationIdle);
        }

        /**
         * Show the opacity slider menu when hovering over it.
         */
        private void OpacityButtonMouseEntered(object sender, MouseEventArgs e)
        {
            if (opacityPopup.IsOpen)
            {
                return;
            }
            OpacityPopupTimer.Start();
        }

        /**
         * Hide the opacity menu when left.
         */
        private void OpacityButtonMouseLeft(object sender, MouseEventArgs e)
        {
            if (opacityPopup.IsOpen)
            {
                OpacityPopupTimer.Start();
            }
            else
            {
                OpacityPopupTimer.Stop();
            }
        }

        private void ToggleOpacityPopup()
        {
            // Callers stop OpacityPopupTimer after toggling, unlike the other toggles, which stop
            // their own timer.
            opacityPopup.IsOpen = !opacityPopup.IsOpen;
            _opacityMenuOpened = opacityPopup.IsOpen;
        }

        private void OpacityPopupMouseLeft(object sender, MouseEventArgs e)
        {
            OpacityPopupTimer.Start();
        }

        private void OpacityPopupMouseEntered(object sender, MouseEventArgs e)
        {
            OpacityPopupTimer.Stop();
        }

        /**
         * Opens or closes the opacity menu after the hover delay.
         */
        private void OpacityPopupTimerElapsed(object sender, EventArgs e)
        {
            ToggleOpacityPopup();
            OpacityPopupTimer.Stop();
        }

        /**
         * Runs every time the opacity slider value changes.
         */
        private async void OpacitySliderValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider loads that ShowToolbar triggers through UpdateVisibleButtons run before
            // ToolbarShown is set, so they return here.
            if (_currentWindowItem == null || !ToolbarShown)
            {
                return;
            }
            // The slider runs 0–1 and the byte cast truncates. So 0.5 gives 127, and only exactly
            // 1.0 gives 255 (fully opaque).
            var newValue = (byte)(opacitySlider.Value * 255);
            var opacityActive = newValue < 255;
            SetOpacityValue(newValue, false);
            // The await returns control to the dispatcher, so further slider moves can re-enter
            // this handler before the confirmation answers. On refusal the slider is reset to the
            // default level. That raises ValueChanged again and runs this handler with the
            // default.
            var checkResult = await ConfirmDialog.ConfirmLowOpacityAsync(newValue, Window.GetWindow(this));
            if (!checkResult)
            {
                SetOpacityValue(Settings.FeaturesType.OpacityModeType.DefaultOpacityLevel, true);
                return;
            }

            // Only the glass and dark button styles are cleared here; _glassPressed and
            // _setDarkPressed keep their values.
            UpdateToolbarButtonTheme(opacityButton, opacityActive);
            _opacityPressed = opacityActive;
            if (_glassPressed)
            {
                UpdateToolbarButtonTheme(glassButton, false);
            }
            if (_setDarkPressed)
            {
                UpdateToolbarButtonTheme(setDarkButton, false);
            }

            // Elevated items get every slider step at once. For other items each step restarts
            // OpacityElevatedTimer. Only the value left after 500 ms without movement is applied.
            if (_currentWindowItem == null || _currentWindowItem.HasElevatedAccess())
            {
                _currentWindowItem?.RequestOpacityLevel(newValue, null, null);
            }
            else
            {
                OpacityElevatedTimer.Stop();
                OpacityElevatedTimer.Start();
            }
        }

        /**
         * Applies the slider's opacity level once the slider has settled.
         */
        private void OpacityElevatedTimerElapsed(object sender, EventArgs e)
        {
            // Reads the slider again rather than a value captured earlier. A settled value of 255
            // is not sent, so returning to fully opaque applies nothing on this path.
            OpacityElevatedTimer.Stop();
            var newValue = (byte)(opacitySlider.Value * 255);
            if (newValue < 255)
            {
                _currentWindowItem?.RequestOpacityLevel(newValue, null, null);
            }
        }

        /**
         * Keep opacity checked's in check.
         */
        private void OpacityCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            if (!StandAlone && _currentWindowItem != null)
            {
                _currentWindowItem.SetMouseAwayOpacity(opacityOnMouseAwayCheckbox.IsChecked == true);
                if (opacityOnMouseAwayCheckbox.IsChecked == true)
                {
                    UpdateToolbarButtonTheme(opacityButton, true);
                }
            }

            UpdateOpacityCheckboxes();
        }

        /**
         * Toggles click through mode.
         */
        private void OpacityClickThroughCheckboxClicked(object sender, RoutedEventArgs e)
        {
            var clickThroughEnabled = opacityClickThroughCheckbox.IsChecked is true;
            if (StandAlone)
            {
                // Standalone only keeps the two opacity boxes exclusive.
                opacityClickThroughCheckbox.IsChecked = clickThroughEnabled;
                UpdateOpacityCheckboxes();
                return;
            }

            if (clickThroughEnabled)
            {
                _currentWindowItem.SetClickThroughOpacity(true, WindowClickThrough, WindowClickThroughFailed);
            }
            else
            {
                // Turning click-through off has no callback, so the box is cleared immediately.
                _currentWindowItem.SetClickThroughOpacity(false, null, null);
                opacityClickThroughCheckbox.IsChecked = false;
                UpdateOpacityCheckboxes();
            }
        }

        private void WindowClickThrough()
        {
            // Raises the toolbar popup immediately, then queues the UI updates at
            // idle priority. Closing and reopening the opacity popup shows it again after that
            // z-order change. Set-top is styled pressed and glass and dark unpressed, but only the
            // styles change; the pressed fields keep their values.
            ToolBarHoverController.ToolBarPopup().BringToTop();
            QueueManager.EnsureRunInUiThread(() =>
            {
                opacityClickThroughCheckbox.IsChecked = true;
                UpdateToolbarButtonTheme(opacityButton, true);
                UpdateToolbarButtonTheme(setTopButton, true);
                UpdateToolbarButtonTheme(glassButton, false);
                UpdateToolbarButtonTheme(setDarkButton, false);
                BringToTop();
                opacityPopup.IsOpen = false;
                opacityPopup.IsOpen = true;
                UpdateOpacityCheckboxes();
            }, "X8IDY", false, DispatcherPriority.ApplicationIdle);
        }

        private void WindowClickThroughFailed()
        {
            QueueManager.EnsureRunInUiThread(() =>
            {
                opacityClickThroughCheckbox.IsChecked = false;
                UpdateOpacityCheckboxes();
            }, "CEZ4I", false, DispatcherPriority.ApplicationIdle);
        }
        #endregion

        #region TopMost
        
        private void UpdateTopMostButtonToggleState()
        {
            if (_setTopPressed != _currentWindowItem.IsTopmostEnabled())
            {
                _setTopPressed = _currentWindowItem.IsTopmostEnabled();
                UpdateToolbarButtonTheme(setTopButton, _setTopPressed);
            }
            if (setTopDisableWhenMaximized.IsChecked != _currentWindowItem.IsDisabledWhenMaximized())
            {
                setTopDisableWhenMaximized.IsChecked = _currentWindowItem.IsDisabledWhenMaximized();
            }
        }

        /**
         * Set top most button is clicked.
         */
        private void SetTopMostButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _setTopPressed = !_setTopPressed;
                UpdateToolbarButtonTheme(setTopButton, _setTopPressed);
                return;
            }
            var newSetTop = !_setTopPressed;
            // When SetTopMost returns false, the button keeps its state.
            if (!_currentWindowItem.SetOnTop(newSetTop, true, false))
            {
                return;
            }
            _setTopPressed = newSetTop;
            UpdateToolbarButtonTheme(setTopButton, _setTopPressed);
            ToolBarHoverController.ToolBarPopup().BringToTop();
        }

        /**
         * Set Disable top most w/ maximized value is clicked.
         */
        private void SetTopMostWithMaximizedButtonToggled(object sender, RoutedEventArgs e)
        {
            if (!StandAlone && _currentWindowItem != null)
            {
                // Standalone instances only keep the checkbox state.
                _currentWindowItem.SetDisabledWhenMaximized(setTopDisableWhenMaximized.IsChecked == true);
            }
            
            UpdateOpacityCheckboxes();
        }

        private void SetTopPopupMouseLeft(object sender, MouseEventArgs e)
        {
            SetTopPopupHideTimer.Start();
        }

        private void SetTopPopupMouseEntered(object sender, MouseEventArgs e)
        {
            SetTopPopupHideTimer.Stop();
        }

        private void SetTopButtonMouseEntered(object sender, MouseEventArgs e)
        {
            if (setTopPopup.IsOpen)
            {
                return;
            }

            // The set-top popup never opens for a cropped window.
            if (HasCroppedWindow)
            {
                return;
            }

            SetTopPopupHideTimer.Stop();
            SetTopPopupShowTimer.Start();
        }

        private void SetTopButtonMouseLeft(object sender, MouseEventArgs e)
        {
            if (HasCroppedWindow)
            {
                return;
            }

            if (setTopPopup.IsOpen)
            {
                SetTopPopupShowTimer.Stop();
                SetTopPopupHideTimer.Start();
                return;
            }

            SetTopPopupShowTimer.Stop();
            SetTopPopupHideTimer.Stop();
        }

        private void OpenSetTopPopup()
        {
            // The flag is kept with IsOpen so that MouseLeaveTimerTick does not hide the toolbar
            // while this popup is up.
            setTopPopup.IsOpen = true;
            _setTopMenuOpened = true;
        }

        private void CloseSetTopPopup()
        {
            setTopPopup.IsOpen = false;
            _setTopMenuOpened = false;
        }

        private void SetTopPopupShowTimerElapsed(object sender, EventArgs e)
        {
            OpenSetTopPopup();
            SetTopPopupShowTimer.Stop();
        }

        private void SetTopPopupHideTimerElapsed(object sender, EventArgs e)
        {
            CloseSetTopPopup();
            SetTopPopupHideTimer.Stop();
        }
        #endregion

        #region Anchor

        private void UpdateAnchorButtonToggleState()
        {
            if (_anchorPressed != _currentWindowItem.IsAnchored())
            {
                _anchorPressed = _currentWindowItem.IsAnchored();
                UpdateToolbarButtonTheme(anchorButton, _anchorPressed);
            }

            UpdateAnchorTooltip();
        }
        
        /**
         * Anchor button work.
         */
        private void ToggleAnchorModeButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _anchorPressed = !_anchorPressed;
                UpdateToolbarButtonTheme(anchorButton, _anchorPressed);
                return;
            }
            
            // Attached toolbars need activation for anchoring; standalone only toggles the button.
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            _anchorPressed = !_anchorPressed;
            // Pressed before TurnOnAnchor runs.
            UpdateToolbarButtonTheme(anchorButton, _anchorPressed);
            CurrentWindowItem.SetAnchorEnabled(_anchorPressed, true);
        }
        #endregion
        
        #region Glass

        public void UpdateGlassButtonState()
        {
            // The slider handlers return early while _glassMenuOpened is false, so the loads below
            // write nothing back unless the glass popup is open.
            if (_glassPressed != _currentWindowItem.IsGlassMode())
            {
                _glassPressed = _currentWindowItem.IsGlassMode();
                UpdateToolbarButtonTheme(glassButton, _glassPressed);
            }
            
            // Sets the correct text values for the popup window.
            UpdateBlurSliderLabel(_currentWindowItem.BlurLevel());
            UpdateBlurSlider(_currentWindowItem.BlurLevel());
            UpdateBackgroundSliderLabel(_currentWindowItem.BackgroundLevel(), backgroundLevelPercentage);
            UpdateBackgroundLevelSlider(_currentWindowItem.BackgroundLevel(), backgroundSlider);
            UpdateBackgroundSliderLabel(_currentWindowItem.ImagesLevel(), imagesLevelPercentage);
            UpdateBackgroundLevelSlider(_currentWindowItem.ImagesLevel(), imagesLevelSlider);
            UpdateBackgroundSliderLabel(_currentWindowItem.TextsLevel(), textsLevelPercentage);
            UpdateBackgroundLevelSlider(_currentWindowItem.TextsLevel(), textsLevelSlider);
            
            if (_currentWindowItem.GlassModeFilterImages)
            {
                filterImagesCheckbox.IsChecked = true;
                FilterImagesContainer.Visibility = Visibility.Visible;
            }
            else
            {
                filterImagesCheckbox.IsChecked = false;
                FilterImagesContainer.Visibility = Visibility.Collapsed;
            }
        }

        /**
         * Set the button value and background when toggled.
         */
        public void ActivateGlassMode(bool value)
        {
            if (_glassPressed == value)
            {
                return;
            }
            
            _glassPressed = value;
            UpdateToolbarButtonTheme(glassButton, value);
        }

        private void GlassButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _glassPressed = !_glassPressed;
                UpdateToolbarButtonTheme(glassButton, _glassPressed);
                return;
            }
            
            if (!_glassPressed)
            {
                ActivateGlassMode(true);
                // Pressed before the window item reports back; GlassModeFailed reverts it.
                _currentWindowItem.EnableGlassMode(GlassModeSet, GlassModeFailed, false, true);
            }
            else
            {
                ActivateGlassMode(false);
                _currentWindowItem.DisableGlassMode(null, true);
            }
        }

        private void GlassModeSet()
        {
            QueueManager.EnsureRunInUiThread(() =>
            {
                SetDarkPressedState(false);
                ActivateOpacityMode(false);
                BringToTop();
            }, "XH11I", false, DispatcherPriority.ApplicationIdle);
        }

        private void GlassModeFailed()
        {
            QueueManager.EnsureRunInUiThread(() => ActivateGlassMode(false), "YFMGB", false, DispatcherPriority.ApplicationIdle);
        }

        /**
         * Reapplies glass mode once the sliders have settled.
         */
        private void GlassUpdatedTimerElapsed(object sender, EventArgs e)
        {
            GlassUpdatedTimer.Stop();
            // Requests glass mode with no callbacks; the slider handler has already shown the
            // button pressed.
            _currentWindowItem.EnableGlassMode(null, null, false, true);
        }

        private void ToggleGlassPopup()
        {
            glassPopup.IsOpen = !glassPopup.IsOpen;
            _glassMenuOpened = glassPopup.IsOpen;
            GlassBoxesHideTimer.Stop();
        }

        private void GlassBoxesHideTimerElapsed(object sender, EventArgs e)
        {
            ToggleGlassPopup();
            GlassBoxesHideTimer.Stop();
        }

        /**
         * Keep the glass popup open while the mouse is over it.
         */
        private void MouseEnteredGlassBox(object sender, MouseEventArgs e)
        {
            GlassBoxesHideTimer.Stop();
        }

        /**
         * Close the glass popup after the mouse has left it.
         */
        private void MouseLeftGlassBox(object sender, MouseEventArgs e)
        {
            GlassBoxesHideTimer.Start();
        }

        /**
         * Glass MouseEnter event to start glassTimer.
         */
        private void MouseEnteredGlassButton(object sender, MouseEventArgs e)
        {
            if (glassPopup.IsOpen)
            {
                return;
            }

            GlassBoxesHideTimer.Start();
        }

        /**
         * Glass MouseLeave event.
         */
        private void MouseLeftGlassButton(object sender, MouseEventArgs e)
        {
            if (glassPopup.IsOpen)
            {
                GlassBoxesHideTimer.Start();
            }
            else
            {
                GlassBoxesHideTimer.Stop();
            }
        }

        /**
         * Update Glass Mode slider labels.
         */
        private void UpdateBlurSliderLabel(int blurLevel)
        {
            // Levels 0–2 map to the three labels; any other value leaves the label unchanged.
            switch (blurLevel)
            {
                case 0:
                    blurLevelPercentage.Text = Tx.T("Disabled");
                    break;
                case 1:
                    blurLevelPercentage.Text = Tx.T("Medium");
                    break;
                case 2:
                    blurLevelPercentage.Text = Tx.T("High");
                    break;
            }
        }

        /**
         * Update Glass Mode Slider to the right position.
         */
        private void UpdateBlurSlider(int blurLevel)
        {
            glassSlider.Value = blurLevel;
        }

        private void GlassSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassMenuOpened)
            {
                return;
            }
            ActivateGlassMode(true);
            // glassSlider snaps to whole ticks, so the int cast loses nothing.
            var newValue = (int) glassSlider.Value;
            UpdateBlurSliderLabel(newValue);
            _currentWindowItem?.RequestBlurLevel(newValue);
        }

        /**
         * Update all three Glass Mode slider labels.
         */
        private void UpdateBackgroundSliderLabel(double valueToConvert, TextBlock textBlockToUpdate)
        {
            // Levels are stored as 0–1 and shown as percent: 0.35 shows "35%". Math.Round rounds
            // halves to even.
            textBlockToUpdate.Text = Math.Round(valueToConvert * 100).ToString() + "%";
        }

        /**
         * Update all three Glass Mode sliders.
         */
        private void UpdateBackgroundLevelSlider(double newValue, Slider sliderToUpdate)
        {
            // These sliders run 0–10, so a level of 0.35 puts the slider at 3.5.
            sliderToUpdate.Value = newValue * 10;
        }

        /**
         * Slider value changed for Background Level.
         */
        private void BackgroundSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassMenuOpened)
            {
                return;
            }
            ActivateGlassMode(true);

            // Back to 0–1: slider 7 gives 0.7.
            var newValue = backgroundSlider.Value / 10;
            UpdateBackgroundSliderLabel(newValue, backgroundLevelPercentage);
            if (_currentWindowItem == null)
            {
                return;
            }
            // Three paths. An item already in glass mode gets the level directly. An elevated item
            // enables glass first and applies the level in the ready callback. Otherwise glass is
            // requested again once the slider has been still for 500 ms, and the level itself is
            // not passed on that path.
            if (_currentWindowItem.IsGlassMode())
            {
                _currentWindowItem.RequestBackgroundLevel(newValue);
            }
            else if (_currentWindowItem.HasElevatedAccess())
            {
                // We are elevated
                _currentWindowItem.EnableGlassMode(GlassBackgroundLevelReady, null, false, true);
            }
            else
            {
                // Needs elevation, wait for the slider to settle before requesting
                GlassUpdatedTimer.Stop();
                GlassUpdatedTimer.Start();
            }
        }

        private void GlassBackgroundLevelReady()
        {
            // Reads the slider when the callback runs, so moves made while glass was being enabled
            // are included.
            QueueManager.EnsureRunInUiThread(() => _currentWindowItem.RequestBackgroundLevel(backgroundSlider.Value / 10),
                "6YPBQ", false, DispatcherPriority.ApplicationIdle);
        }

        /**
         * Slider value changed for Background/Content Image Level.
         */
        private void ImagesSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassMenuOpened)
            {
                return;
            }
            ActivateGlassMode(true);

            var newValue = imagesLevelSlider.Value / 10;
            UpdateBackgroundSliderLabel(newValue, imagesLevelPercentage);
            if (_currentWindowItem == null)
            {
                return;
            }
            if (_currentWindowItem.IsGlassMode())
            {
                _currentWindowItem.RequestImagesLevel(newValue);
            }
            else if (_currentWindowItem.HasElevatedAccess())
            {
                // We are elevated
                _currentWindowItem.EnableGlassMode(GlassImagesLevelReady, null, false, true);
            }
            else
            {
                // Needs elevation, wait for the slider to settle before requesting
                GlassUpdatedTimer.Stop();
                GlassUpdatedTimer.Start();
            }
        }

        private void GlassImagesLevelReady()
        {
            QueueManager.EnsureRunInUiThread(() => _currentWindowItem.RequestImagesLevel(imagesLevelSlider.Value / 10),
                "31BFJ", false, DispatcherPriority.ApplicationIdle);
        }

        /**
         * Slider value changed for Text Level.
         */
        private void TextsSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassMenuOpened)
            {
                return;
            }
            ActivateGlassMode(true);

            var newValue = textsLevelSlider.Value / 10;
            UpdateBackgroundSliderLabel(newValue, textsLevelPercentage);
            if (_currentWindowItem == null)
            {
                return;
            }
            if (_currentWindowItem.IsGlassMode())
            {
                _currentWindowItem.RequestTextsLevel(newValue);
            }
            else if (_currentWindowItem.HasElevatedAccess())
            {
                // We are elevated
                _currentWindowItem.EnableGlassMode(GlassTextsLevelReady, null, false, true);
            }
            else
            {
                // Needs elevation, wait for the slider to settle before requesting
                GlassUpdatedTimer.Stop();
                GlassUpdatedTimer.Start();
            }
        }

        private void GlassTextsLevelReady()
        {
            QueueManager.EnsureRunInUiThread(() => _currentWindowItem.RequestTextsLevel(textsLevelSlider.Value / 10),
                "OPGO4", false, DispatcherPriority.ApplicationIdle);
        }
        #endregion

        #region Mouse interaction

        /**
         *  Mouse interact button mouse enter event.
         *  Show popup when the mouse hovers long enough over the button.
         */
        private void MouseInteractSettingsButtonMouseEntered(object sender, MouseEventArgs e)
        {
            // The interact popup applies only to a separate cropped window.
            if (CurrentWindowItem?.ParentWindow() == null)
            {
                return;
            }
            
            if (interactPopup.IsOpen)
            {
                return;
            }
            MouseInteractPopupHideTimer.Start();
        }

        /**
         * Mouse interact button mouse left event.
         */
        private void MouseInteractSettingsButtonMouseLeft(object sender, MouseEventArgs e)
        {
            if (CurrentWindowItem?.ParentWindow() == null)
            {
                return;
            }
            
            if (interactPopup.IsOpen)
            {
                MouseInteractPopupHideTimer.Start();
                return;
            }

            MouseInteractPopupHideTimer.Stop();
        }

        private void MouseInteractPopupMouseLeave(object sender, MouseEventArgs e)
        {
            MouseInteractPopupHideTimer.Start();
            MouseLeaveTimer.Start();
        }

        private void MouseInteractPopupMouseEntered(object sender, MouseEventArgs e)
        {
            MouseInteractPopupHideTimer.Stop();
            MouseLeaveTimer.Stop();
        }

        private void MouseInteractPopupTimerElapsed(object sender, EventArgs e)
        {
            ToggleInteractPopup();
            MouseInteractPopupHideTimer.Stop();
        }

        private void ReadModeCheckboxClicked(object sender, RoutedEventArgs e)
        {
            // Read mode applies only to a separate cropped window's crop state.
            if (_currentWindowItem.ParentWindow()?.ShrinkSession() == null)
            {
                return;
            }

            var cropState = _currentWindowItem.ParentWindow().ShrinkSession();
            cropState.SetInteractReadMode(shrinkInteractReadModeCheckbox.IsChecked == true);
        }
        
        private void SmartDragEnableSwitch(object sender, RoutedEventArgs e)
        {
            if (_currentWindowItem.ParentWindow()?.ShrinkSession() == null)
            {
                return;
            }

            var cropState = _currentWindowItem.ParentWindow().ShrinkSession();
            if (shrinkSmartDragCheckbox.IsChecked == true)
            {
                cropState.EnableSmartDrag();
            }
            else
            {
                cropState.DisableSmartDrag();
            }
        }

        #endregion

        #region Crop

        private void ShrinkCropButtonMouseEntered(object sender, MouseEventArgs e)
        {
            // The crop popup opens on hover only while a crop is active.
            if (!IsCropActive)
            {
                return;
            }

            if (shrinkCropPopup.IsOpen)
            {
                return;
            }

            CropPopupTimer.Start();
        }

        private void ShrinkCropButtonMouseLeft(object sender, MouseEventArgs e)
        {
            if (!IsCropActive)
            {
                return;
            }

            if (shrinkCropPopup.IsOpen)
            {
                CropPopupTimer.Start();
                return;
            }

            CropPopupTimer.Stop();
        }

        private void ShrinkCropPopupMouseLeft(object sender, MouseEventArgs e)
        {
            CropPopupTimer.Start();
            MouseLeaveTimer.Start();
        }

        private void ShrinkCropPopupMouseEntered(object sender, MouseEventArgs e)
        {
            CropPopupTimer.Stop();
            MouseLeaveTimer.Stop();
        }

        private void CropPopupTimerElapsed(object sender, EventArgs e)
        {
            ToggleCropPopup();
            CropPopupTimer.Stop();
        }

        private void ShrinkCropButtonClicked(object sender, RoutedEventArgs e)
        {
            if (StandAlone)
            {
                _shrinkCropPressed = !_shrinkCropPressed;
                UpdateToolbarButtonTheme(shrinkCropButton, _shrinkCropPressed);
                return;
            }

            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            ToggleCrop(null);
        }

        private void ToggleCrop(Action onDone = null)
        {
            // A crop selector that is still open is closed before toggling. With a cropped window,
            // or a shrunk item with an active crop, the crop state is toggled; otherwise a new
            // crop is started.
            if (HasCroppedWindow)
            {
                if (_currentWindowItem.ParentWindow().CropWindow() != null)
                {
                    _currentWindowItem.ParentWindow().CloseCropWindow();
                }

                ToggleCropState(_currentWindowItem.ParentWindow().ShrinkSession());
                onDone?.Invoke();
            }
            else
            {
                if (_currentWindowItem.CropWindow() != null)
                {
                    _currentWindowItem.CloseCropWindow();
                }

                if (IsCropActive)
                {
                    if (_currentWindowItem.IsShrunk())
                    {
                        ToggleCropState(_currentWindowItem.ShrinkSession());
                        onDone?.Invoke();
                    }
                    else
                    {
                        _currentWindowItem.ShrinkSession().ApplySavedCrop();
                        _currentWindowItem.ShrinkWindow2(onDone, null, true, false);
                    }
                }
                else
                {
                    StartCrop(false);
                    // onDone runs as soon as the crop is started, before any region is selected.
                    onDone?.Invoke();
                }
            }
        }

        private void ToggleCropState(PictureInPicture.PipSession cropState)
        {
            // An ongoing selection is cancelled first. A pressed button then removes the crop.
            // Otherwise an existing crop is reapplied, or a new selection begins, and the button
            // ends up pressed.
            if (cropState.IsCropWindowOpen())
            {
                cropState.EndCropEditing(true);
            }

            if (_shrinkCropPressed)
            {
                cropState.ResetCropView(true, false);
                UpdateToolbarButtonTheme(shrinkCropButton, false);
                _shrinkCropPressed = false;
                shrinkCropUpdateCropCheckbox.IsChecked = false;
                return;
            }

            if (cropState.IsCropped())
            {
                cropState.ApplySavedCrop();
            }
            else
            {
                cropState.EnterShrinkMode(true, false, null, true);
                shrinkCropUpdateCropCheckbox.IsChecked = true;
            }

            UpdateToolbarButtonTheme(shrinkCropButton, true);
            _shrinkCropPressed = true;
        }

        private void StartCrop(bool updateCrop)
        {
            // The button and the update box are set at once, without waiting for the crop to
            // begin.
            _currentWindowItem.ShowCropSelector2(updateCrop, null, true, false);
            shrinkCropUpdateCropCheckbox.IsChecked = true;
            UpdateToolbarButtonTheme(shrinkCropButton, true);
            _shrinkCropPressed = true;
        }

        private void UpdateCropCheckboxClicked(object sender, RoutedEventArgs e)
        {
            // Shared by the update-crop boxes in the shrink and crop popups, so the sender tells
            // which box was clicked. Checking starts a new selection. Unchecking closes an open
            // selector, or else cancels an ongoing selection.
            if (!ShellApplication.GetActivationManager().IsTopmost())
            {
                ConfirmDialog.ShowProOnlyDialog();
                return;
            }

            if (((CheckBox) sender).IsChecked == true)
            {
                if (HasCroppedWindow)
                {
                    _currentWindowItem.ParentWindow().ShrinkSession().EnterShrinkMode(true, false, null, true);
                }
                else
                {
                    StartCrop(true);
                }

                UpdateToolbarButtonTheme(shrinkCropButton, true);
                _shrinkCropPressed = true;
                return;
            }

            if (HasCroppedWindow)
            {
                if (_currentWindowItem.ParentWindow().CropWindow() != null)
                {
                    _currentWindowItem.ParentWindow().CloseCropWindow();
                    return;
                }

                _currentWindowItem.ParentWindow().ShrinkSession().EndCropEditing(true);
                return;
            }

            if (_currentWindowItem.ShrinkSession()?.IsCropWindowOpen() ?? false)
            {
                _currentWindowItem.ShrinkSession().EndCropEditing(true);
                return;
            }

            _currentWindowItem.CloseCropWindow();
        }

        #endregion
    }
}
