using cFi;
using n2B;
using Q5Lj;
using S5Ee;
using s9Y;
using SourceChord.FluentWPF;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using tOn;
using Unclassified.TxLib;
using BriroTix.DataUnits;
using Y5o6;

namespace BriroTix.UI
{
    public partial class WTToolBar : AcrylicWindow
    {
        private static readonly I5LU Log = new I5LU("5W6KP");

        private readonly DispatcherTimer _hideTimer;

        private readonly bool _isPreview;

        private readonly DispatcherTimer _darkModePopupTimer;
        private readonly DispatcherTimer _glassPopupTimer;

        private readonly DispatcherTimer _glassApplyTimer;

        private readonly DispatcherTimer _opacityPopupTimer;

        private readonly DispatcherTimer _setTopPopupOpenTimer;

        private readonly DispatcherTimer _setTopPopupCloseTimer;

        private readonly DispatcherTimer _opacityApplyTimer;

        private readonly DispatcherTimer _interactPopupTimer;

        private readonly DispatcherTimer _cropPopupTimer;

        private readonly DispatcherTimer _shrinkPopupTimer;

        private bool _glassPopupOpen;

        private int _lastMouseX;

        private int _lastMouseY;

        private int _windowLeft;

        private int _briroTix;

        private bool _opacityPopupOpen;

        private bool _setTopPopupOpen;

        private bool _extraOptionsExpanded;

        private bool _darkModeActive;

        private bool _glassActive;

        private bool _opacityActive;

        private bool _shrinkActive;

        private bool _mouseInteractActive;

        private bool _cropActive;

        private bool _setTopActive;

        private bool _darkModePopupOpen;

        private bool _subPopupOpen;

        private bool _shrinkPopupOpen;

        private Style _buttonStyle;

        private Style _selectedButtonStyle;

        private BF9 _windowItem;

        private bool _isPositioned;

        private bool _hoverZoneMode;

        private readonly IntPtr _handle;

        private double _zoneLeft;

        private double _zoneRight;

        private double _zoneTop;

        private double _toolbarTop;

        private bool _glassEnabled = true;

        private bool _opacityEnabled = true;

        private bool _darkModeEnabled = true;

        private bool _setTopEnabled = true;

        private bool _shrinkEnabled = true;

        private bool _cropEnabled = true;

        private double _toolbarWidth = -1.0;

        /// <summary>
        /// In preview mode the window is not Topmost, the hide timer never gets a Tick handler, and
        /// the sliders are filled from the global settings instead of a window item.
        /// </summary>
        public WTToolBar(bool isPreview = false)
        {
            Log.Info("Creating WTToolBar UI");
            InitializeComponent();
            _windowItem = null;
            if (!isPreview)
            {
                Topmost = true;
            }

            _isPreview = isPreview;
            // EnsureHandle creates the native window before the first Show. That is why Handle is
            // valid for a5EZ and for BringToTop from the constructor onward.
            _handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            a5EZ.G5EM(Handle);
            _hideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500.0)
            };
            if (!isPreview)
            {
                _hideTimer.Tick += HideTimer_Tick;
            }
            else
            {
                a5EZ.i5Eo(Handle, 1073741824u);
                ShowOpacityLevel(Settings.djL().Features.OpacityMode.OpacityLevel, true);
                ShowBlurLevel(Settings.djL().Features.GlassMode.BlurLevel);
                SetBlurSlider(Settings.djL().Features.GlassMode.BlurLevel);
                ShowLevelPercentage(Settings.djL().Features.GlassMode.BackgroundLevel, backgroundLevelPercentage);
                SetLevelSlider(Settings.djL().Features.GlassMode.BackgroundLevel, backgroundSlider);
                ShowLevelPercentage(Settings.djL().Features.GlassMode.ImagesLevel, imagesLevelPercentage);
                SetLevelSlider(Settings.djL().Features.GlassMode.ImagesLevel, imagesLevelSlider);
                ShowLevelPercentage(Settings.djL().Features.GlassMode.TextsLevel, textsLevelPercentage);
                SetLevelSlider(Settings.djL().Features.GlassMode.TextsLevel, textsLevelSlider);
            }

            _opacityPopupTimer = new DispatcherTimer();
            _opacityPopupTimer.Tick += OpacityPopupTimer_Tick;
            _opacityPopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _setTopPopupOpenTimer = new DispatcherTimer();
            _setTopPopupOpenTimer.Tick += SetTopPopupOpenTimer_Tick;
            _setTopPopupOpenTimer.Interval = TimeSpan.FromMilliseconds(1000.0);
            _setTopPopupCloseTimer = new DispatcherTimer();
            _setTopPopupCloseTimer.Tick += SetTopPopupCloseTimer_Tick;
            _setTopPopupCloseTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _opacityApplyTimer = new DispatcherTimer();
            _opacityApplyTimer.Tick += OpacityApplyTimer_Tick;
            _opacityApplyTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _darkModePopupTimer = new DispatcherTimer();
            _darkModePopupTimer.Tick += DarkModePopupTimer_Tick;
            _darkModePopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _glassPopupTimer = new DispatcherTimer();
            _glassPopupTimer.Tick += GlassPopupTimer_Tick;
            _glassPopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _glassApplyTimer = new DispatcherTimer();
            _glassApplyTimer.Tick += GlassApplyTimer_Tick;
            _glassApplyTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _shrinkPopupTimer = new DispatcherTimer();
            _shrinkPopupTimer.Tick += ShrinkPopupTimer_Tick;
            _shrinkPopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _interactPopupTimer = new DispatcherTimer();
            _interactPopupTimer.Tick += InteractPopupTimer_Tick;
            _interactPopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            _cropPopupTimer = new DispatcherTimer();
            _cropPopupTimer.Tick += CropPopupTimer_Tick;
            _cropPopupTimer.Interval = TimeSpan.FromMilliseconds(500.0);
            // Called last because it uses the named controls and the timers created above.
            ApplyToolbarSettings();
        }

        public BF9 WindowItem
        {
            get => _windowItem;
            set => SetWindowItem(value);
        }

        public bool IsPositioned
        {
            get => _isPositioned;
            set => _isPositioned = value;
        }

        public bool HoverZoneMode
        {
            get => _hoverZoneMode;
            set => _hoverZoneMode = value;
        }

        public IntPtr Handle => _handle;

        public double ZoneLeft
        {
            get => _zoneLeft;
            set => _zoneLeft = value;
        }

        public double ZoneRight
        {
            get => _zoneRight;
            set => _zoneRight = value;
        }

        public double ZoneTop
        {
            get => _zoneTop;
            set => _zoneTop = value;
        }

        public double ToolbarTop
        {
            get => _toolbarTop;
            set => _toolbarTop = value;
        }

        /// <summary>
        /// Null-safe, so it is false when there is no WindowItem.
        /// </summary>
        private bool IsShrinkWindow => WindowItem?.zBu() != null;

        /// <summary>
        /// Not null-safe: when IsShrinkWindow is false this calls dBU() on _windowItem.
        /// </summary>
        private bool IsShrinkActive => IsShrinkWindow || _windowItem.dBU();

        private bool IsShrinkCropActive
        {
            get
            {
                if (!IsShrinkWindow)
                {
                    return _windowItem?.dBU() == true && _windowItem?.KBV()?.dqQ() == true;
                }

                return WindowItem.zBu().KBV().dqQ();
            }
        }

        /// <summary>
        /// A shrink window can always crop, whatever the Crop menu setting is.
        /// </summary>
        private bool CanCrop
        {
            get
            {
                if (!IsShrinkWindow)
                {
                    return _cropEnabled;
                }

                return true;
            }
        }

        private void ToggleInteractPopup()
        {
            interactPopup.IsOpen = !interactPopup.IsOpen;
            _subPopupOpen = interactPopup.IsOpen;
            _interactPopupTimer.Stop();
        }

        private void ToggleCropPopup()
        {
            shrinkCropPopup.IsOpen = !shrinkCropPopup.IsOpen;
            _subPopupOpen = shrinkCropPopup.IsOpen;
            _cropPopupTimer.Stop();
        }

        /// <summary>
        /// Show-original and auto-move are offered only for a shrink window. The crop-state box is
        /// offered only when this is not a shrink window and the separate Crop button is disabled,
        /// so crop stays reachable from here.
        /// </summary>
        private void ToggleShrinkPopup()
        {
            shrinkPopup.IsOpen = !shrinkPopup.IsOpen;
            _shrinkPopupOpen = shrinkPopup.IsOpen;
            h5oT.L5of.I5oQ(shrinkShowOriginalWindow, IsShrinkWindow);
            h5oT.L5of.I5oQ(shrinkAutoMoveCheckbox, IsShrinkWindow);
            h5oT.L5of.I5oQ(shrinkSetCropStateCheckbox, !IsShrinkWindow && !_cropEnabled);
            _shrinkPopupTimer.Stop();
        }

        private void ToggleDarkModePopup()
        {
            darkModePopup.IsOpen = !darkModePopup.IsOpen;
            _darkModePopupOpen = darkModePopup.IsOpen;
            _darkModePopupTimer.Stop();
        }

        /// <summary>
        /// Popup hover pattern, repeated for each popup. Entering the button while the popup is
        /// closed starts the timer, and its tick toggles the popup open. Leaving while it is open
        /// starts the timer to close it, unless the mouse enters the popup, which stops the timer.
        /// Leaving before the tick cancels the open.
        /// </summary>
        private void SetDarkButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!darkModePopup.IsOpen)
            {
                _darkModePopupTimer.Start();
            }
        }

        private void SetDarkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (darkModePopup.IsOpen)
            {
                _darkModePopupTimer.Start();
            }
            else
            {
                _darkModePopupTimer.Stop();
            }
        }

        private void DarkModePopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _darkModePopupTimer.Stop();
        }

        private void DarkModePopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _darkModePopupTimer.Start();
        }

        /// <summary>
        /// Hides every menu button and clears every *Enabled flag, then turns back on only those
        /// listed in MenuButtons. An empty list leaves all of them hidden, a duplicate entry is
        /// harmless, and values not listed in the switch are skipped.
        /// </summary>
        public void ApplyToolbarSettings()
        {
            // Unless the x5kO() check passes, a live toolbar always uses the Default theme. The
            // preview always shows the configured theme.
            ApplyTheme(!Gm.yE.h51().x5kO() && !_isPreview ? Settings.SjS.ToolbarThemeType.Default : Settings.djL().ToolBar.Theme);
            var menuButtons = Settings.djL().ToolBar.MenuButtons;
            shrinkButton.Visibility = (shrinkMouseInteractButton.Visibility = (shrinkCropButton.Visibility = (setDarkButton.Visibility = (setTopButton.Visibility = (opacityButton.Visibility = (glassButton.Visibility = Visibility.Collapsed))))));
            _setTopEnabled = (_opacityEnabled = (_shrinkEnabled = (_cropEnabled = (_darkModeEnabled = (_glassEnabled = false)))));
            foreach (Settings.SjS.ToolbarMenuButtons menuButton in menuButtons)
            {
                Button button = null;
                switch (menuButton)
                {
                    case Settings.SjS.ToolbarMenuButtons.SetTop:
                        button = setTopButton;
                        _setTopEnabled = true;
                        break;
                    case Settings.SjS.ToolbarMenuButtons.Opacity:
                        button = opacityButton;
                        _opacityEnabled = true;
                        break;
                    case Settings.SjS.ToolbarMenuButtons.Shrink:
                        button = shrinkButton;
                        _shrinkEnabled = true;
                        break;
                    case Settings.SjS.ToolbarMenuButtons.Crop:
                        button = shrinkCropButton;
                        _cropEnabled = true;
                        break;
                    case Settings.SjS.ToolbarMenuButtons.SetDark:
                        button = setDarkButton;
                        _darkModeEnabled = true;
                        break;
                    case Settings.SjS.ToolbarMenuButtons.Glass:
                        button = glassButton;
                        _glassEnabled = true;
                        break;
                }

                if (button == null)
                {
                    continue;
                }

                button.Visibility = Visibility.Visible;
            }

            // -1 marks the width as unknown until the next size change or UpdatePosition.
            _toolbarWidth = -1.0;
            UpdateHotKeyToolTips();
        }

        public void UpdateHotKeyToolTips()
        {
            SetHotKeyToolTip(ref shrinkButton, Settings.djL().HotKeys.ActiveWinShrink);
            SetHotKeyToolTip(ref shrinkMouseInteractButton, Settings.djL().HotKeys.ActiveShrinkMouseInteract);
            SetHotKeyToolTip(ref shrinkCropButton, Settings.djL().HotKeys.ActiveWinCrop);
            SetHotKeyToolTip(ref setDarkButton, Settings.djL().HotKeys.ActiveWinSetDark);
            SetHotKeyToolTip(ref setTopButton, Settings.djL().HotKeys.ActiveWinSetTop);
            SetHotKeyToolTip(ref opacityButton, Settings.djL().HotKeys.ActiveWinSetOpacity);
            SetHotKeyToolTip(ref glassButton, Settings.djL().HotKeys.ActiveWinSetGlass);
        }

        /// <summary>
        /// RefreshSetTop and RefreshOpacity dereference _windowItem, so this needs a non-null
        /// WindowItem. For a shrink window, dark and glass are always off, and the interact button
        /// is offered only when V8J() is true.
        /// </summary>
        private void RefreshState()
        {
            UpdateElevatedNote();
            if (IsShrinkWindow)
            {
                h5oT.L5of.I5oQ(setDarkButton, false);
                h5oT.L5of.I5oQ(glassButton, false);
                if (WindowItem.zBu().KBV()?.V8J() == true)
                {
                    h5oT.L5of.I5oQ(shrinkMouseInteractButton, true);
                    RefreshMouseInteract();
                }
                else
                {
                    h5oT.L5of.I5oQ(shrinkMouseInteractButton, false);
                }

                RefreshShrink();
                h5oT.L5of.I5oQ(shrinkButton, true);
                RefreshCrop();
                h5oT.L5of.I5oQ(shrinkCropButton, true);
            }
            else
            {
                h5oT.L5of.I5oQ(shrinkMouseInteractButton, false);
                if (_darkModeEnabled)
                {
                    RefreshDarkMode();
                }

                h5oT.L5of.I5oQ(setDarkButton, _darkModeEnabled);
                if (_glassEnabled)
                {
                    RefreshGlass();
                }

                h5oT.L5of.I5oQ(glassButton, _glassEnabled);
                if (_shrinkEnabled)
                {
                    RefreshShrink();
                }

                h5oT.L5of.I5oQ(shrinkButton, _shrinkEnabled);
                if (_cropEnabled)
                {
                    RefreshCrop();
                }

                h5oT.L5of.I5oQ(shrinkCropButton, _cropEnabled);
            }

            RefreshSetTop();
            RefreshOpacity();
        }

        private void SetWindowItem(BF9 windowItem)
        {
            _windowItem = windowItem;
            RefreshState();
        }

        private void DarkModeFilterImagesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Enable/Disable dark mode filter images event");
            // Clicks only count while the popup was opened through ToggleDarkModePopup, which
            // keeps _darkModePopupOpen in step with the popup.
            if (!_darkModePopupOpen)
            {
                return;
            }

            // If the x5kO() check fails, the box is unchecked again and mr4.PrA.Ord() is called
            // instead. Both branches below keep dark mode selected and pass the box state to Kxt.
            if (darkModeFilterImagesCheckbox.IsChecked == true)
            {
                if (!Gm.yE.h51().x5kO())
                {
                    darkModeFilterImagesCheckbox.IsChecked = false;
                    mr4.PrA.Ord();
                    return;
                }

                SetDarkModeActive(true);
                _windowItem?.Kxt(true);
            }
            else
            {
                SetDarkModeActive(true);
                _windowItem?.Kxt(false);
            }
        }

        private void FilterImagesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            // The same _glassPopupOpen guard covers the glass sliders. Their ValueChanged events
            // raised by RefreshGlass or the constructor while the popup is closed are ignored.
            if (!_glassPopupOpen)
            {
                return;
            }

            if (_windowItem != null)
            {
                _windowItem.HxF(filterImagesCheckbox.IsChecked == true);
                h5oT.L5of.I5oQ(FilterImagesContainer, filterImagesCheckbox.IsChecked == true);
            }
        }

        /// <summary>
        /// Centres the toolbar over ZoneLeft..ZoneRight, then clamps it inside the J5nE rectangle
        /// when vJi() is non-zero. For example, ZoneLeft 100, ZoneRight 900 and width 300 give 100
        /// + 400 - 150 = 350. If the right edge is 1000 and the result is 800, the toolbar moves to
        /// 1000 - 300 = 700.
        /// </summary>
        private void UpdatePosition()
        {
            _toolbarWidth = y5Xf.t5Xo.g5XQ(Width);
            int left = (int)(ZoneLeft + (ZoneRight - ZoneLeft) / 2.0 - _toolbarWidth / 2.0);
            if (WindowItem != null && WindowItem.vJi() != IntPtr.Zero)
            {
                // The left bound is tested first. A toolbar wider than the rectangle is therefore
                // aligned to its left edge and overhangs on the right.
                if (left < WindowItem.pJo().Info.J5nE.Left)
                {
                    left = WindowItem.pJo().Info.J5nE.Left;
                }
                else if (left + _toolbarWidth > WindowItem.pJo().Info.J5nE.Right)
                {
                    left = WindowItem.pJo().Info.J5nE.Right - (int)_toolbarWidth;
                }
            }

            // left and _toolbarWidth share the units returned by g5XQ; Left and Top get their
            // values through W5Xh.
            Left = y5Xf.t5Xo.W5Xh(left);
            Top = y5Xf.t5Xo.W5Xh(ToolbarTop);
        }

        private void Toolbar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _toolbarWidth = y5Xf.t5Xo.g5XQ(Width);
        }

        private void Toolbar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility != Visibility.Visible)
            {
                _toolbarWidth = Width;
            }
        }

        /// <summary>
        /// The delete button is shown only when jBa() is true, and this check is skipped in
        /// preview. Flipping ScaleY turns the expand icon upside down while expanded.
        /// </summary>
        private void ExpandExtraOptions()
        {
            if (!_isPreview)
            {
                deleteWinConfigButton.Visibility = ((!WindowItem.jBa()) ? Visibility.Collapsed : Visibility.Visible);
            }

            extraOptions.Visibility = Visibility.Visible;
            expandOptionsScale.ScaleY = -1.0;
            _extraOptionsExpanded = true;
        }

        private void CollapseExtraOptions()
        {
            extraOptions.Visibility = Visibility.Collapsed;
            expandOptionsScale.ScaleY = 1.0;
            _extraOptionsExpanded = false;
        }

        private void ExpandOptions_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_extraOptionsExpanded)
            {
                CollapseExtraOptions();
            }
            else
            {
                ExpandExtraOptions();
            }
        }

        private void SaveWinConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Save windowItem configuration event");
            if (!_isPreview)
            {
                WindowItem.ExH();
            }

            deleteWinConfigButton.Visibility = Visibility.Visible;
        }

        private void DeleteWinConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Delete window configuration event");
            if (!_isPreview)
            {
                WindowItem.Hxz();
            }

            deleteWinConfigButton.Visibility = Visibility.Collapsed;
        }

        private void ToolbarConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("Open toolbar settings event");
            if (_isPreview)
            {
                return;
            }

            if (r05.G0a.qzL() == null)
            {
                Gm.yE.S5X().jv(D96.ToolBarView);
            }
            else
            {
                r05.G0a.qzL().t5cs(new Q5oG { o5oY = true }, false);
            }
        }

        public void BringToTop()
        {
            b5XI.L5XV.h5Ze(Handle, new IntPtr(-1), 0, 0, 0, 0, 19);
        }

        /// <summary>
        /// Callers must have set WindowItem: RefreshState, Mwv() and Dws() dereference it without a
        /// null check.
        /// </summary>
        public void ShowToolbar()
        {
            // The extra options always start collapsed each time the toolbar is shown.
            if (_extraOptionsExpanded)
            {
                CollapseExtraOptions();
            }

            RefreshState();
            Visibility = Visibility.Visible;
            BringToTop();
            _hideTimer.Start();
            // The mouse and window positions are the baseline HideTimer_Tick compares against.
            // They must be taken after the timer starts and before its first tick.
            _lastMouseX = r05.G0a.Oz1.v2l().S5nQ;
            _lastMouseY = r05.G0a.Oz1.v2l().b5ng;
            _windowLeft = _windowItem.Mwv();
            _briroTix = _windowItem.Dws();
            // Positioning is queued at ApplicationIdle, so it runs after work queued at higher
            // dispatcher priorities, layout included. IsPositioned stays false until then.
            _ = Dispatcher.InvokeAsync(PositionAfterShow, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Clearing IsPositioned makes OpacitySlider_ValueChanged ignore slider changes until the
        /// next PositionAfterShow.
        /// </summary>
        public void HideToolbar()
        {
            Left = SystemParameters.VirtualScreenWidth;
            Top = SystemParameters.VirtualScreenHeight;
            Visibility = Visibility.Hidden;
            IsPositioned = false;
        }

        /// <summary>
        /// Runs every 500 ms while the toolbar is shown. It hides the toolbar at once if the window
        /// has moved since ShowToolbar recorded its position, or if oWy() is true. Otherwise it
        /// keeps the toolbar up while the mouse stays in the zone or a popup is open.
        /// </summary>
        private void HideTimer_Tick(object sender, EventArgs e)
        {
            if (_windowItem.Mwv() == _windowLeft && _windowItem.Dws() == _briroTix && !WindowItem.oWy())
            {
                // Compared with the position stored on the previous tick, or by ShowToolbar for
                // the first tick. It is updated before the popup check so it never goes stale
                // while a popup holds the toolbar open.
                bool mouseMoved = _lastMouseX != r05.G0a.Oz1.v2l().S5nQ || _lastMouseY != r05.G0a.Oz1.v2l().b5ng;
                _lastMouseX = r05.G0a.Oz1.v2l().S5nQ;
                _lastMouseY = r05.G0a.Oz1.v2l().b5ng;
                // Returning here leaves the timer running, so the check repeats every tick until
                // these popups close. The shrink, interact and crop popups are not listed here;
                // their MouseEnter handlers stop _hideTimer directly instead.
                if (_opacityPopupOpen || _setTopPopupOpen || _glassPopupOpen || _darkModePopupOpen)
                {
                    return;
                }

                // Hover-zone mode keeps the toolbar while the mouse y is between ZoneTop and
                // ToolbarTop + 4, and the mouse either moved since the last tick or its x is
                // inside ZoneLeft..ZoneRight. These values are compared unscaled.
                if (HoverZoneMode)
                {
                    if (r05.G0a.Oz1.v2l().b5ng >= ZoneTop && r05.G0a.Oz1.v2l().b5ng <= ToolbarTop + 4.0 && (mouseMoved || (r05.G0a.Oz1.v2l().S5nQ >= ZoneLeft && r05.G0a.Oz1.v2l().S5nQ <= ZoneRight)))
                    {
                        _hideTimer.Stop();
                        _hideTimer.Start();
                        return;
                    }
                }
                else if (WindowItem.oxZ() || (r05.G0a.Oz1.v2l().S5nQ >= ZoneLeft - (double)r05.G0a.gzj() / 2.0 && r05.G0a.Oz1.v2l().S5nQ <= ZoneRight + (double)r05.G0a.gzj() / 2.0 && r05.G0a.Oz1.v2l().b5ng >= _windowItem.Dws() && r05.G0a.Oz1.v2l().b5ng <= ((double)Top * (y5Xf.t5Xo.Dpi / 96.0)) + (double)Height * 0.1 * (y5Xf.t5Xo.Dpi / 96.0)))
                {
                    // Reached when oxZ() is true, or the mouse is in a box widened by gzj()/2 on
                    // each side whose bottom is Top plus 10% of Height, both scaled by Dpi/96. For
                    // example, at Dpi 120 with Top 80 and Height 40, the bottom is 80*1.25 +
                    // 40*0.1*1.25 = 105. Stop then Start restarts the full interval.
                    _hideTimer.Stop();
                    _hideTimer.Start();
                    return;
                }
            }

            HideToolbar();
            _hideTimer.Stop();
        }

        private void Toolbar_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_isPreview)
            {
                return;
            }

            _hideTimer.Stop();
        }

        private void Toolbar_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isPreview)
            {
                return;
            }

            _hideTimer.Start();
        }

        public void ApplyTheme(Settings.SjS.ToolbarThemeType theme)
        {
            Style style;
            switch (theme)
            {
                case Settings.SjS.ToolbarThemeType.FluentBlue:
                    style = FindResource("FluentBlueTheme") as Style;
                    break;
                case Settings.SjS.ToolbarThemeType.FluentWhiteGray:
                    style = FindResource("FluentWhiteGray") as Style;
                    break;
                case Settings.SjS.ToolbarThemeType.FluentGrayFull:
                    style = FindResource("FluentGrayFull") as Style;
                    break;
                case Settings.SjS.ToolbarThemeType.FluentBluePink:
                    style = FindResource("FluentBluePink_English") as Style;
                    break;
                case Settings.SjS.ToolbarThemeType.FluentDarkBorder:
                    style = FindResource("FluentDarkBorder_English") as Style;
                    break;
                default:
                    style = FindResource("DefaultTheme") as Style;
                    break;
            }

            if (style == null)
            {
                Log.C5LD("Failed to load the theme. The resource not found.", false);
                return;
            }

            if (style != Style)
            {
                Style = style;
            }
            else
            {
                Log.Info("The theme is already in use");
            }

            // Looked up after the new Style is set. If either style differs from the cached pair,
            // all seven buttons are restyled from their cached active flags, so their selection
            // survives the theme change.
            Style buttonStyle = FindResource("SoftButtonStyle") as Style;
            Style selectedButtonStyle = FindResource("SoftSelectedButtonStyle") as Style;
            if (_buttonStyle != buttonStyle || _selectedButtonStyle != selectedButtonStyle)
            {
                _buttonStyle = buttonStyle;
                _selectedButtonStyle = selectedButtonStyle;
                SetButtonSelected(shrinkButton, _shrinkActive);
                SetButtonSelected(shrinkCropButton, _cropActive);
                SetButtonSelected(shrinkMouseInteractButton, _mouseInteractActive);
                SetButtonSelected(setTopButton, _setTopActive);
                SetButtonSelected(setDarkButton, _darkModeActive);
                SetButtonSelected(opacityButton, _opacityActive);
                SetButtonSelected(glassButton, _glassActive);
            }
        }

        /// <summary>
        /// The style is assigned only when it changes.
        /// </summary>
        private void SetButtonSelected(Button button, bool selected)
        {
            Style style = (selected ? _selectedButtonStyle : _buttonStyle);
            if (button.Style != style)
            {
                button.Style = style;
            }
        }

        public void SetDarkModeActive(bool active)
        {
            if (_darkModeActive != active)
            {
                _darkModeActive = active;
                SetButtonSelected(setDarkButton, active);
            }
        }

        private void RefreshDarkMode()
        {
            SetDarkModeActive(_windowItem.CBD());
            darkModeFilterImagesCheckbox.IsChecked = WindowItem.BBe();
        }

        /// <summary>
        /// Dark, opacity, glass and shrink select the button before the request. The matching
        /// failure callback deselects it.
        /// </summary>
        private void SetDarkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _darkModeActive = !_darkModeActive;
                SetButtonSelected(setDarkButton, _darkModeActive);
            }
            else
            {
                if (!_darkModeActive)
                {
                    SetDarkModeActive(true);
                    _windowItem.Sxf(OnDarkModeApplied, OnDarkModeFailed, true, false);
                }
                else
                {
                    SetDarkModeActive(false);
                    _windowItem.bxT(null, true);
                }
            }
        }

        /// <summary>
        /// The note is shown when Pw1() is false for the item or for its shrink window.
        /// </summary>
        private void UpdateElevatedNote()
        {
            if (_windowItem == null)
            {
                requiresElevatedNote.Visibility = Visibility.Collapsed;
                return;
            }

            if (!_windowItem.Pw1())
            {
                requiresElevatedNote.Visibility = Visibility.Visible;
                return;
            }

            if (_windowItem.zBu()?.Pw1() == false)
            {
                requiresElevatedNote.Visibility = Visibility.Visible;
                return;
            }

            requiresElevatedNote.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The crop-state box reflects lJx() or TJ2(). The update-crop box under it is shown only
        /// while crop-state is checked, and never for a shrink window.
        /// </summary>
        private void RefreshShrink()
        {
            if (_shrinkActive != IsShrinkActive)
            {
                _shrinkActive = IsShrinkActive;
                SetButtonSelected(shrinkButton, _shrinkActive);
            }

            if (IsShrinkWindow)
            {
                shrinkAutoMoveCheckbox.IsChecked = WindowItem.zBu().KBV().Pqs();
                shrinkShowOriginalWindow.IsChecked = WindowItem.zBu().KBV().k8u();
                h5oT.L5of.y5o7(shrinkButtonCropUpdateCropCheckbox, Visibility.Collapsed);
                return;
            }

            shrinkSetCropStateCheckbox.IsChecked = (_windowItem.lJx() || _windowItem.TJ2());
            if (shrinkSetCropStateCheckbox.IsChecked == true)
            {
                shrinkButtonCropUpdateCropCheckbox.IsChecked = _windowItem.TJ2();
                h5oT.L5of.y5o7(shrinkButtonCropUpdateCropCheckbox, Visibility.Visible);
            }
            else
            {
                h5oT.L5of.y5o7(shrinkButtonCropUpdateCropCheckbox, Visibility.Collapsed);
            }
        }

        private void RefreshMouseInteract()
        {
            bool interactActive = _windowItem.zBu()?.KBV().Sqn() == true;
            if (_mouseInteractActive != interactActive)
            {
                _mouseInteractActive = interactActive;
                SetButtonSelected(shrinkMouseInteractButton, _mouseInteractActive);
            }

            shrinkSmartDragCheckbox.IsChecked = (_windowItem.zBu()?.KBV().xqW() ?? false);
            shrinkInteractReadModeCheckbox.IsChecked = (_windowItem.zBu()?.KBV().TqS() ?? false);
        }

        /// <summary>
        /// Each popup checkbox is synced only while its button is visible.
        /// </summary>
        private void RefreshCrop()
        {
            bool cropActive = _windowItem.lJx();
            if (_cropActive != cropActive)
            {
                _cropActive = cropActive;
                SetButtonSelected(shrinkCropButton, _cropActive);
            }

            if (shrinkCropButton.Visibility == Visibility.Visible)
            {
                shrinkCropUpdateCropCheckbox.IsChecked = _windowItem.TJ2();
            }

            if (shrinkButton.Visibility == Visibility.Visible)
            {
                shrinkSetCropStateCheckbox.IsChecked = _windowItem.TJ2();
            }
        }

        private void ShrinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _shrinkActive = !_shrinkActive;
                SetButtonSelected(shrinkButton, _shrinkActive);
                return;
            }

            // On a non-shrink window exE is called on the item itself. The second argument is true
            // only for a shrink window whose original is not shown; short-circuiting keeps zBu()
            // from being dereferenced otherwise. After this, a shrink window hides the toolbar.
            if (IsShrinkActive)
            {
                (_windowItem.zBu() ?? _windowItem).exE(null, IsShrinkWindow && !_windowItem.zBu().KBV().k8u(), true);
                if (IsShrinkWindow)
                {
                    HideToolbar();
                    return;
                }

                _shrinkActive = false;
                SetButtonSelected(shrinkButton, _shrinkActive);
                if (CanCrop)
                {
                    _cropActive = false;
                    SetButtonSelected(shrinkCropButton, _cropActive);
                }

                return;
            }

            _shrinkActive = true;
            SetButtonSelected(shrinkButton, _shrinkActive);
            _windowItem.axK(OnShrinkApplied, OnShrinkFailed, false, false);
        }

        /// <summary>
        /// Unlike the other toggles, the selection changes only in the callbacks. Nothing happens
        /// without a shrink window.
        /// </summary>
        private void ShrinkMouseInteractButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mouseInteractActive)
            {
                _windowItem.zBu()?.KBV()?.L8Z(OnMouseInteractDisabled);
            }
            else
            {
                _windowItem.zBu()?.KBV()?.d8R(OnMouseInteractEnabled, null);
            }
        }

        private void ShrinkAutoMoveCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (WindowItem.zBu() == null)
            {
                return;
            }

            if (!Gm.yE.h51().x5kO())
            {
                mr4.PrA.Ord();
                e.Handled = true;
            }
            else if (shrinkAutoMoveCheckbox.IsChecked == true)
            {
                WindowItem.zBu().KBV().FO8();
            }
            else
            {
                WindowItem.zBu().KBV().oOq();
            }
        }

        private void ShrinkSetCropStateCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                return;
            }

            if (!Gm.yE.h51().x5kO())
            {
                mr4.PrA.Ord();
            }
            else
            {
                ToggleCrop(AfterCropStateToggled);
            }
        }

        private void ShrinkShowOriginalWindow_Click(object sender, RoutedEventArgs e)
        {
            if (WindowItem.zBu() == null)
            {
                return;
            }

            if (!Gm.yE.h51().x5kO())
            {
                mr4.PrA.Ord();
                e.Handled = true;
            }
            else if (shrinkShowOriginalWindow.IsChecked == true)
            {
                WindowItem.zBu().KBV().rOA();
            }
            else
            {
                WindowItem.zBu().KBV().EO4();
            }
        }

        private void ShrinkPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _shrinkPopupTimer.Start();
            _hideTimer.Start();
        }

        private void ShrinkPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _shrinkPopupTimer.Stop();
            _hideTimer.Stop();
        }

        /// <summary>
        /// The popup opens only in the same cases where it has options to show, matching
        /// ToggleShrinkPopup.
        /// </summary>
        private void ShrinkButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!shrinkPopup.IsOpen && (IsShrinkWindow || !_cropEnabled))
            {
                _shrinkPopupTimer.Start();
            }
        }

        private void ShrinkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (shrinkPopup.IsOpen)
            {
                _shrinkPopupTimer.Start();
            }
            else
            {
                _shrinkPopupTimer.Stop();
            }
        }

        /// <summary>
        /// For example, level 128 shows round(128/255*100) = 50% and puts the slider at about
        /// 0.502.
        /// </summary>
        private void ShowOpacityLevel(byte level, bool updateSlider)
        {
            int percent = (int)System.Math.Round((double)(int)level / 255.0 * 100.0);
            opacitySliderLabel.Text = percent + "%";
            if (updateSlider)
            {
                opacitySlider.Value = (double)(int)level / 255.0;
            }
        }

        private void SetOpacityActive(bool active)
        {
            if (_opacityActive != active)
            {
                _opacityActive = active;
                SetButtonSelected(opacityButton, active);
            }
        }

        /// <summary>
        /// Click-through and mouse-away are exclusive: whichever is checked disables the other, and
        /// when neither is checked both are enabled.
        /// </summary>
        private void UpdateOpacityCheckboxesEnabled()
        {
            if (opacityClickThroughCheckbox.IsChecked == true)
            {
                opacityOnMouseAwayCheckbox.IsEnabled = false;
            }
            else if (opacityOnMouseAwayCheckbox.IsChecked == true)
            {
                opacityClickThroughCheckbox.IsEnabled = false;
            }
            else
            {
                opacityClickThroughCheckbox.IsEnabled = (opacityOnMouseAwayCheckbox.IsEnabled = true);
            }
        }

        /// <summary>
        /// A null item or YJm() not being false keeps the opacity button visible. At a level of 255
        /// the slider shows the configured default level, so activating offers that level rather
        /// than 100%.
        /// </summary>
        private void RefreshOpacity()
        {
            if (_opacityEnabled)
            {
                if (_isPreview || WindowItem?.YJm() != false)
                {
                    h5oT.L5of.y5o7(opacityButton, Visibility.Visible);
                }
                else
                {
                    h5oT.L5of.y5o7(opacityButton, Visibility.Collapsed);
                }
            }

            SetOpacityActive(_windowItem.eBi());
            if (opacityClickThroughCheckbox.IsChecked != _windowItem.KBk())
            {
                opacityClickThroughCheckbox.IsChecked = _windowItem.KBk();
            }

            if (opacityOnMouseAwayCheckbox.IsChecked != _windowItem.xB7())
            {
                opacityOnMouseAwayCheckbox.IsChecked = _windowItem.xB7();
            }

            UpdateOpacityCheckboxesEnabled();
            if (_windowItem.EBo() < 255)
            {
                ShowOpacityLevel(_windowItem.EBo(), true);
            }
            else
            {
                ShowOpacityLevel(Settings.djL().Features.OpacityMode.OpacityLevel, true);
            }
        }

        private void OpacityButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _opacityActive = !_opacityActive;
                SetButtonSelected(opacityButton, _opacityActive);
                return;
            }

            if (!_opacityActive)
            {
                SetOpacityActive(true);
                _windowItem.nxP(OnOpacityApplied, OnOpacityFailed);
                return;
            }

            SetOpacityActive(false);
            _windowItem.Rxy(null, true);
        }

        private void OpacityButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (opacityPopup.IsOpen)
            {
                return;
            }

            _opacityPopupTimer.Start();
        }

        private void OpacityButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!opacityPopup.IsOpen)
            {
                _opacityPopupTimer.Stop();
            }
            else
            {
                _opacityPopupTimer.Start();
            }
        }

        private void ToggleOpacityPopup()
        {
            opacityPopup.IsOpen = !opacityPopup.IsOpen;
            _opacityPopupOpen = opacityPopup.IsOpen;
        }

        private void OpacityPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _opacityPopupTimer.Start();
        }

        private void OpacityPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _opacityPopupTimer.Stop();
        }

        /// <summary>
        /// The slider also raises ValueChanged when RefreshOpacity assigns it. ShowToolbar runs
        /// RefreshState before PositionAfterShow sets IsPositioned, so that assignment is not sent
        /// back to the window here.
        /// </summary>
        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_windowItem == null || !IsPositioned)
            {
                return;
            }

            // Truncates rather than rounds: 0.5 gives 127.5, stored as 127. The full slider value
            // 1.0 gives 255, which counts as not active.
            byte level = (byte)(opacitySlider.Value * 255.0);
            bool active = level < byte.MaxValue;
            ShowOpacityLevel(level, false);
            // Only the glass and dark button styles are cleared below; _glassActive and
            // _darkModeActive keep their values.
            SetButtonSelected(opacityButton, active);
            _opacityActive = active;
            if (_glassActive)
            {
                SetButtonSelected(glassButton, false);
            }

            if (_darkModeActive)
            {
                SetButtonSelected(setDarkButton, false);
            }

            // When Pw1() is true the level is sent on every change. When it is false (the case
            // that shows the elevated-permissions note), changes are debounced through
            // _opacityApplyTimer, and only the value at the tick is sent.
            if (_windowItem == null || _windowItem.Pw1())
            {
                _windowItem?.pxv(level, null, null);
                return;
            }

            _opacityApplyTimer.Stop();
            _opacityApplyTimer.Start();
        }

        /// <summary>
        /// Re-reads the slider, so the last position wins. A level of 255 is not sent from this
        /// path.
        /// </summary>
        private void OpacityApplyTimer_Tick(object sender, EventArgs e)
        {
            _opacityApplyTimer.Stop();
            byte level = (byte)(opacitySlider.Value * 255.0);
            if (level < byte.MaxValue)
            {
                _windowItem?.pxv(level, null, null);
            }
        }

        private void OpacityOnMouseAwayCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPreview && _windowItem != null)
            {
                _windowItem.Ux3(opacityOnMouseAwayCheckbox.IsChecked == true);
                if (opacityOnMouseAwayCheckbox.IsChecked == true)
                {
                    SetButtonSelected(opacityButton, true);
                }
            }

            UpdateOpacityCheckboxesEnabled();
        }

        /// <summary>
        /// Turning click-through on waits for OnClickThroughApplied to confirm the check. Turning
        /// it off is applied and shown at once.
        /// </summary>
        private void OpacityClickThroughCheckbox_Click(object sender, RoutedEventArgs e)
        {
            bool clickThrough = opacityClickThroughCheckbox.IsChecked.HasValue && opacityClickThroughCheckbox.IsChecked.Value;
            if (_isPreview)
            {
                opacityClickThroughCheckbox.IsChecked = clickThrough;
                UpdateOpacityCheckboxesEnabled();
            }
            else if (clickThrough)
            {
                _windowItem.Jxr(true, OnClickThroughApplied, OnClickThroughFailed);
            }
            else
            {
                _windowItem.Jxr(false, null, null);
                opacityClickThroughCheckbox.IsChecked = false;
                UpdateOpacityCheckboxesEnabled();
            }
        }

        private void RefreshSetTop()
        {
            if (_setTopActive != _windowItem.wBq())
            {
                _setTopActive = _windowItem.wBq();
                SetButtonSelected(setTopButton, _setTopActive);
            }

            if (setTopDisableWhenMaximized.IsChecked != _windowItem.tBP())
            {
                setTopDisableWhenMaximized.IsChecked = _windowItem.tBP();
            }
        }

        /// <summary>
        /// The state changes only when exh returns true; on failure the button keeps its old
        /// selection.
        /// </summary>
        private void SetTopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _setTopActive = !_setTopActive;
                SetButtonSelected(setTopButton, _setTopActive);
                return;
            }

            bool setTop = !_setTopActive;
            if (_windowItem.exh(setTop, true, false))
            {
                _setTopActive = setTop;
                SetButtonSelected(setTopButton, _setTopActive);
                r05.G0a.eH4().BringToTop();
            }
        }

        private void SetTopDisableWhenMaximized_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPreview && _windowItem != null)
            {
                _windowItem.MxO(setTopDisableWhenMaximized.IsChecked == true);
            }

            UpdateOpacityCheckboxesEnabled();
        }

        private void SetTopPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _setTopPopupCloseTimer.Start();
        }

        private void SetTopPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _setTopPopupCloseTimer.Stop();
        }

        /// <summary>
        /// Set-top uses separate open (1000 ms) and close (500 ms) timers, and has no popup for a
        /// shrink window.
        /// </summary>
        private void SetTopButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!setTopPopup.IsOpen && !IsShrinkWindow)
            {
                _setTopPopupCloseTimer.Stop();
                _setTopPopupOpenTimer.Start();
            }
        }

        private void SetTopButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsShrinkWindow)
            {
                return;
            }

            if (!setTopPopup.IsOpen)
            {
                _setTopPopupOpenTimer.Stop();
                _setTopPopupCloseTimer.Stop();
            }
            else
            {
                _setTopPopupOpenTimer.Stop();
                _setTopPopupCloseTimer.Start();
            }
        }

        private void OpenSetTopPopup()
        {
            setTopPopup.IsOpen = true;
            _setTopPopupOpen = true;
        }

        private void CloseSetTopPopup()
        {
            setTopPopup.IsOpen = false;
            _setTopPopupOpen = false;
        }

        public void RefreshGlass()
        {
            if (_glassActive != _windowItem.hBB())
            {
                _glassActive = _windowItem.hBB();
                SetButtonSelected(glassButton, _glassActive);
            }

            ShowBlurLevel(_windowItem.TBC());
            SetBlurSlider(_windowItem.TBC());
            ShowLevelPercentage(_windowItem.CBz(), backgroundLevelPercentage);
            SetLevelSlider(_windowItem.CBz(), backgroundSlider);
            ShowLevelPercentage(_windowItem.oJp(), imagesLevelPercentage);
            SetLevelSlider(_windowItem.oJp(), imagesLevelSlider);
            ShowLevelPercentage(_windowItem.NJN(), textsLevelPercentage);
            SetLevelSlider(_windowItem.NJN(), textsLevelSlider);
            if (_windowItem.GlassModeFilterImages)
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

        public void SetGlassActive(bool active)
        {
            if (_glassActive != active)
            {
                _glassActive = active;
                SetButtonSelected(glassButton, active);
            }
        }

        private void GlassButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _glassActive = !_glassActive;
                SetButtonSelected(glassButton, _glassActive);
            }
            else if (!_glassActive)
            {
                SetGlassActive(true);
                _windowItem.nx2(OnGlassApplied, OnGlassFailed, false, true);
            }
            else
            {
                SetGlassActive(false);
                _windowItem.IxV(null, true);
            }
        }

        private void GlassApplyTimer_Tick(object sender, EventArgs e)
        {
            _glassApplyTimer.Stop();
            _windowItem.nx2(null, null, false, true);
        }

        private void ToggleGlassPopup()
        {
            glassPopup.IsOpen = !glassPopup.IsOpen;
            _glassPopupOpen = glassPopup.IsOpen;
            _glassPopupTimer.Stop();
        }

        private void GlassPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _glassPopupTimer.Stop();
        }

        private void GlassPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _glassPopupTimer.Start();
        }

        private void GlassButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!glassPopup.IsOpen)
            {
                _glassPopupTimer.Start();
            }
        }

        private void GlassButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (glassPopup.IsOpen)
            {
                _glassPopupTimer.Start();
            }
            else
            {
                _glassPopupTimer.Stop();
            }
        }

        /// <summary>
        /// A level outside 0..2 leaves the previous text unchanged.
        /// </summary>
        private void ShowBlurLevel(int level)
        {
            switch (level)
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

        private void SetBlurSlider(int level)
        {
            glassSlider.Value = level;
        }

        /// <summary>
        /// The slider snaps to 0, 1 or 2. The cast is exact, and xxB gets the same value shown by
        /// ShowBlurLevel.
        /// </summary>
        private void GlassSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassPopupOpen)
            {
                return;
            }

            SetGlassActive(true);
            int level = (int)glassSlider.Value;
            ShowBlurLevel(level);
            _windowItem?.xxB(level);
        }

        /// <summary>
        /// Takes the 0..1 level, not the slider value; 0.35 shows "35%". SetLevelSlider is its
        /// inverse, multiplying by 10.
        /// </summary>
        private void ShowLevelPercentage(double level, TextBlock label)
        {
            label.Text = System.Math.Round(level * 100.0) + "%";
        }

        private void SetLevelSlider(double level, Slider slider)
        {
            slider.Value = level * 10.0;
        }

        /// <summary>
        /// Slider range 0..10 maps to level 0..1; slider 7 gives 0.7, shown as "70%".
        /// </summary>
        private void BackgroundSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassPopupOpen)
            {
                return;
            }

            SetGlassActive(true);
            double level = backgroundSlider.Value / 10.0;
            ShowLevelPercentage(level, backgroundLevelPercentage);
            if (_windowItem == null)
            {
                return;
            }

            // If glass is already on, the level is applied directly. If Pw1() is true, glass is
            // turned on first and ApplyBackgroundLevel reads the slider when it is ready, so the
            // latest value is used. Otherwise the debounce timer runs, and it only calls nx2
            // without sending a level.
            if (_windowItem.hBB())
            {
                _windowItem.FxJ(level);
            }
            else if (_windowItem.Pw1())
            {
                _windowItem.nx2(OnGlassReadyForBackground, null, false, true);
            }
            else
            {
                _glassApplyTimer.Stop();
                _glassApplyTimer.Start();
            }
        }

        private void ImagesLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassPopupOpen)
            {
                return;
            }

            SetGlassActive(true);
            double level = imagesLevelSlider.Value / 10.0;
            ShowLevelPercentage(level, imagesLevelPercentage);
            if (_windowItem == null)
            {
                return;
            }

            if (_windowItem.hBB())
            {
                _windowItem.KxG(level);
            }
            else if (_windowItem.Pw1())
            {
                _windowItem.nx2(OnGlassReadyForImages, null, false, true);
            }
            else
            {
                _glassApplyTimer.Stop();
                _glassApplyTimer.Start();
            }
        }

        private void TextsLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_glassPopupOpen)
            {
                return;
            }

            SetGlassActive(true);
            double level = textsLevelSlider.Value / 10.0;
            ShowLevelPercentage(level, textsLevelPercentage);
            if (_windowItem == null)
            {
                return;
            }

            if (_windowItem.hBB())
            {
                _windowItem.Dx6(level);
            }
            else if (_windowItem.Pw1())
            {
                _windowItem.nx2(OnGlassReadyForTexts, null, false, true);
            }
            else
            {
                _glassApplyTimer.Stop();
                _glassApplyTimer.Start();
            }
        }

        private void ShrinkMouseInteractButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (WindowItem?.zBu() == null)
            {
                return;
            }

            if (interactPopup.IsOpen)
            {
                return;
            }

            _interactPopupTimer.Start();
        }

        private void ShrinkMouseInteractButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (WindowItem?.zBu() == null)
            {
                return;
            }

            if (interactPopup.IsOpen)
            {
                _interactPopupTimer.Start();
            }
            else
            {
                _interactPopupTimer.Stop();
            }
        }

        private void InteractPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _interactPopupTimer.Start();
            _hideTimer.Start();
        }

        private void ShrinkInteractReadModeCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (_windowItem.zBu()?.KBV() != null)
            {
                _windowItem.zBu().KBV().Lqy(shrinkInteractReadModeCheckbox.IsChecked == true);
            }
        }

        private void ShrinkSmartDragCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (_windowItem.zBu()?.KBV() != null)
            {
                tOe shrinkWindow = _windowItem.zBu().KBV();
                if (shrinkSmartDragCheckbox.IsChecked == true)
                {
                    shrinkWindow.L8D();
                }
                else
                {
                    shrinkWindow.E8X();
                }
            }
        }

        private void InteractPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _interactPopupTimer.Stop();
            _hideTimer.Stop();
        }

        private void ShrinkCropButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (IsShrinkCropActive && !shrinkCropPopup.IsOpen)
            {
                _cropPopupTimer.Start();
            }
        }

        private void ShrinkCropButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!IsShrinkCropActive)
            {
                return;
            }

            if (shrinkCropPopup.IsOpen)
            {
                _cropPopupTimer.Start();
            }
            else
            {
                _cropPopupTimer.Stop();
            }
        }

        private void CropPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            _cropPopupTimer.Start();
            _hideTimer.Start();
        }

        private void CropPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _cropPopupTimer.Stop();
            _hideTimer.Stop();
        }

        private void ShrinkCropButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                _cropActive = !_cropActive;
                SetButtonSelected(shrinkCropButton, _cropActive);
            }
            else if (!Gm.yE.h51().x5kO())
            {
                mr4.PrA.Ord();
            }
            else
            {
                ToggleCrop();
            }
        }

        /// <summary>
        /// onDone runs after a shrink-window toggle or a new crop. On the axK path it is passed as
        /// axK's success callback instead, so it runs only if that succeeds.
        /// </summary>
        private void ToggleCrop(Action onDone = null)
        {
            // Any pending qJs() state is cleared with rFs() before toggling, on whichever item
            // owns the crop.
            if (IsShrinkWindow)
            {
                if (_windowItem.zBu().qJs() != null)
                {
                    _windowItem.zBu().rFs();
                }

                ToggleShrinkCrop(_windowItem.zBu().KBV());
                onDone?.Invoke();
                return;
            }

            if (_windowItem.qJs() != null)
            {
                _windowItem.rFs();
            }

            if (IsShrinkCropActive)
            {
                if (_windowItem.dBU())
                {
                    ToggleShrinkCrop(_windowItem.KBV());
                    onDone?.Invoke();
                }
                else
                {
                    _windowItem.KBV().G8m();
                    _windowItem.axK(onDone, null, true, false);
                }

                return;
            }

            StartCrop(false);
            onDone?.Invoke();
        }

        /// <summary>
        /// Rq4() is handled with B8K(true) before toggling. The update-crop box is checked only
        /// when m8e starts a new crop, not when G8m is used.
        /// </summary>
        private void ToggleShrinkCrop(tOe shrinkWindow)
        {
            if (shrinkWindow.Rq4())
            {
                shrinkWindow.B8K(true);
            }

            if (_cropActive)
            {
                shrinkWindow.X8E(true, false);
                SetButtonSelected(shrinkCropButton, false);
                _cropActive = false;
                shrinkCropUpdateCropCheckbox.IsChecked = false;
            }
            else
            {
                if (shrinkWindow.dqQ())
                {
                    shrinkWindow.G8m();
                }
                else
                {
                    shrinkWindow.m8e(true, false, null, true);
                    shrinkCropUpdateCropCheckbox.IsChecked = true;
                }

                SetButtonSelected(shrinkCropButton, true);
                _cropActive = true;
            }
        }

        private void StartCrop(bool update)
        {
            _windowItem.SFd(update, null, true, false);
            shrinkCropUpdateCropCheckbox.IsChecked = true;
            SetButtonSelected(shrinkCropButton, true);
            _cropActive = true;
        }

        /// <summary>
        /// Shared by both update-crop boxes, so the state is read from sender. When the x5kO()
        /// check fails, nothing is applied.
        /// </summary>
        private void UpdateCropCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (!Gm.yE.h51().x5kO())
            {
                mr4.PrA.Ord();
            }
            else if (((CheckBox)sender).IsChecked == true)
            {
                if (IsShrinkWindow)
                {
                    _windowItem.zBu().KBV().m8e(true, false, null, true);
                }
                else
                {
                    StartCrop(true);
                }

                SetButtonSelected(shrinkCropButton, true);
                _cropActive = true;
            }
            else if (IsShrinkWindow)
            {
                if (_windowItem.zBu().qJs() != null)
                {
                    _windowItem.zBu().rFs();
                }
                else
                {
                    _windowItem.zBu().KBV().B8K(true);
                }
            }
            else
            {
                // Returns after B8K, so rFs() is not called in that case.
                if (_windowItem.KBV()?.Rq4() == true)
                {
                    _windowItem.KBV().B8K(true);
                    return;
                }

                _windowItem.rFs();
            }
        }

        /// <summary>
        /// Each tick toggles, so one timer both opens and closes its popup depending on the current
        /// state. The timer stops after a single toggle.
        /// </summary>
        private void OpacityPopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleOpacityPopup();
            _opacityPopupTimer.Stop();
        }

        private void SetTopPopupOpenTimer_Tick(object sender, EventArgs e)
        {
            OpenSetTopPopup();
            _setTopPopupOpenTimer.Stop();
        }

        private void SetTopPopupCloseTimer_Tick(object sender, EventArgs e)
        {
            CloseSetTopPopup();
            _setTopPopupCloseTimer.Stop();
        }

        private void DarkModePopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleDarkModePopup();
            _darkModePopupTimer.Stop();
        }

        private void GlassPopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleGlassPopup();
            _glassPopupTimer.Stop();
        }

        private void ShrinkPopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleShrinkPopup();
            _shrinkPopupTimer.Stop();
        }

        private void InteractPopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleInteractPopup();
            _interactPopupTimer.Stop();
        }

        private void CropPopupTimer_Tick(object sender, EventArgs e)
        {
            ToggleCropPopup();
            _cropPopupTimer.Stop();
        }

        /// <summary>
        /// The tooltip is replaced only when its text differs, with a 1000 ms show delay. A null
        /// hotkey removes the tooltip.
        /// </summary>
        internal static void SetHotKeyToolTip(ref Button button, HotKey hotKey)
        {
            if (hotKey != null)
            {
                if (button.ToolTip == null || !((button.ToolTip as string) == hotKey.ToString()))
                {
                    button.ToolTip = hotKey.ToString();
                    ToolTipService.SetInitialShowDelay(button, 1000);
                }
            }
            else if (button.ToolTip != null)
            {
                button.ToolTip = null;
            }
        }

        /// <summary>
        /// The order matters: the toolbar is placed, IsPositioned is set, and only then is Rx0()
        /// called on the item.
        /// </summary>
        private void PositionAfterShow()
        {
            UpdatePosition();
            IsPositioned = true;
            WindowItem.Rx0();
        }

        private void OnDarkModeApplied()
        {
            C2W.c2Y(AfterDarkModeApplied, "PS8XQ", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Dark, opacity and glass are shown as mutually exclusive: each successful apply clears
        /// the other two selections.
        /// </summary>
        private void AfterDarkModeApplied()
        {
            SetOpacityActive(false);
            SetGlassActive(false);
            BringToTop();
        }

        private void OnDarkModeFailed()
        {
            C2W.c2Y(AfterDarkModeFailed, "TCYJS", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterDarkModeFailed()
        {
            SetDarkModeActive(false);
        }

        /// <summary>
        /// A successful shrink marks crop as selected when Hql() is true and cropping is allowed.
        /// The toolbar is hidden when m8I() is true.
        /// </summary>
        private void OnShrinkApplied()
        {
            if (_windowItem.KBV().Hql() && CanCrop)
            {
                _cropActive = true;
                SetButtonSelected(shrinkCropButton, _cropActive);
            }

            if (_windowItem.KBV().m8I())
            {
                C2W.c2Y(HideAfterDelay, "KXFBH", false, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Waits 500 ms without blocking the calling thread before hiding.
        /// </summary>
        private async void HideAfterDelay()
        {
            await Task.Delay(500);
            HideToolbar();
        }

        private void OnShrinkFailed(string message)
        {
            Log.C5LD(message, false);
            C2W.c2Y(AfterShrinkFailed, "VI0HM", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterShrinkFailed()
        {
            _shrinkActive = false;
            SetButtonSelected(shrinkButton, _shrinkActive);
        }

        private void OnMouseInteractDisabled()
        {
            SetButtonSelected(shrinkMouseInteractButton, false);
            _mouseInteractActive = false;
        }

        private void OnMouseInteractEnabled()
        {
            SetButtonSelected(shrinkMouseInteractButton, true);
            _mouseInteractActive = true;
        }

        /// <summary>
        /// After a crop-state toggle the update-crop box starts unchecked and is offered only if
        /// crop-state is still checked.
        /// </summary>
        private void AfterCropStateToggled()
        {
            shrinkButtonCropUpdateCropCheckbox.IsChecked = false;
            h5oT.L5of.I5oQ(shrinkButtonCropUpdateCropCheckbox, shrinkSetCropStateCheckbox.IsChecked == true);
        }

        private void OnOpacityApplied()
        {
            C2W.c2Y(AfterOpacityApplied, "9TPKL", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterOpacityApplied()
        {
            SetDarkModeActive(false);
            SetGlassActive(false);
            BringToTop();
        }

        private void OnOpacityFailed()
        {
            C2W.c2Y(AfterOpacityFailed, "7W3CV", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterOpacityFailed()
        {
            SetOpacityActive(false);
        }

        private void OnClickThroughApplied()
        {
            r05.G0a.eH4().BringToTop();
            C2W.c2Y(AfterClickThroughApplied, "X8IDY", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Click-through also marks set-top as selected and clears glass and dark. The popup is
        /// closed and opened again after BringToTop.
        /// </summary>
        private void AfterClickThroughApplied()
        {
            opacityClickThroughCheckbox.IsChecked = true;
            SetButtonSelected(opacityButton, true);
            SetButtonSelected(setTopButton, true);
            SetButtonSelected(glassButton, false);
            SetButtonSelected(setDarkButton, false);
            BringToTop();
            opacityPopup.IsOpen = false;
            opacityPopup.IsOpen = true;
            UpdateOpacityCheckboxesEnabled();
        }

        private void OnClickThroughFailed()
        {
            C2W.c2Y(AfterClickThroughFailed, "CEZ4I", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterClickThroughFailed()
        {
            opacityClickThroughCheckbox.IsChecked = false;
            UpdateOpacityCheckboxesEnabled();
        }

        private void OnGlassApplied()
        {
            C2W.c2Y(AfterGlassApplied, "XH11I", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterGlassApplied()
        {
            SetDarkModeActive(false);
            SetOpacityActive(false);
            BringToTop();
        }

        private void OnGlassFailed()
        {
            C2W.c2Y(AfterGlassFailed, "YFMGB", false, DispatcherPriority.ApplicationIdle);
        }

        private void AfterGlassFailed()
        {
            SetGlassActive(false);
        }

        private void OnGlassReadyForBackground()
        {
            C2W.c2Y(ApplyBackgroundLevel, "6YPBQ", false, DispatcherPriority.ApplicationIdle);
        }

        private void ApplyBackgroundLevel()
        {
            _windowItem.FxJ(backgroundSlider.Value / 10.0);
        }

        private void OnGlassReadyForImages()
        {
            C2W.c2Y(ApplyImagesLevel, "31BFJ", false, DispatcherPriority.ApplicationIdle);
        }

        private void ApplyImagesLevel()
        {
            _windowItem.KxG(imagesLevelSlider.Value / 10.0);
        }

        private void OnGlassReadyForTexts()
        {
            C2W.c2Y(ApplyTextsLevel, "OPGO4", false, DispatcherPriority.ApplicationIdle);
        }

        private void ApplyTextsLevel()
        {
            _windowItem.Dx6(textsLevelSlider.Value / 10.0);
        }
    }
}
