/*
 * Loads the toolbar part of the shared settings into this page's switches, combo boxes, sliders,
 * colour picker and hot-key editors, then writes each user change back and passes it on through
 * WindowManager, ToolBarHoverController and the IPC server. OnLoaded fills the controls first and
 * sets isInitialized last, so the change handlers ignore the events raised while filling;
 * OnUnloaded undoes its subscriptions. A pSa overlay is created once the host frame renders this
 * page, and UpdateToolBarPosition keeps it centred over ToolbarPreviewArea on window moves,
 * resizes, scrolling and pane changes. Hot-key editors are grouped by key text, so clashing keys
 * turn red and are not saved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AppCore;
using WindowManagement;
using Logging;
using ModernWpf.Controls;
using IpcMessages;
using Platform;
using telvirix;
using ActionQueue;
using Views;
using Wpf.Helpers;
using BriroTix.ToolBar;
using BriroTix.HotKeys;
using BriroTix.UI.Settings.Controls.HotKeyControl;
using Frame = ModernWpf.Controls.Frame;

namespace BriroTix.UI.Settings.Views {
	/// <summary>
	/// Interaction logic for ToolBarView.xaml
	/// </summary>
	public partial class ToolBarView : Page {
		private static readonly AppLogger Logger = new AppLogger("71O7A");

		/// <summary>
		/// Filled on the first GetDefaultArrowColor call, so GetDefaultColor() runs at most once per page
		/// instance while its result is non-null.
		/// </summary>
		private BriroTix.DataUnits.Color defaultArrowColor;

		/// <summary>
		/// The null-coalescing assignment stores the result so later calls reuse it; it is the
		/// colour the picker shows when IsTopmost() is false and the reference value in
		/// UpdateArrowActivationErrorLabel.
		/// </summary>
		public BriroTix.DataUnits.Color GetDefaultArrowColor() {
			return defaultArrowColor ?? (defaultArrowColor = BriroTix.Settings.MainToolBarType.ArrowType.GetDefaultColor());
		}

		/// <summary>
		/// Bound by the PRO markers in the XAML: they collapse while IsTopmost() returns true and show
		/// otherwise.
		/// </summary>
		public Visibility ProVersionMarkerVisibility => ShellApplication.GetActivationManager().IsTopmost() ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Set only at the end of a complete OnLoaded and cleared in OnUnloaded. Every change
		/// handler returns early while it is false, so values pushed into controls during loading
		/// are not written back, and if OnLoaded stops early the page ignores user edits for that
		/// load.
		/// </summary>
		private bool isInitialized;
		/// <summary>
		/// Groups hot-key editors by HotKey.ToString(). A list holding more than one editor means
		/// they share a key and UpdateHotKeyColors paints them red. Emptied lists stay in the
		/// dictionary.
		/// </summary>
		private readonly Dictionary<string, List<HotKeyEditControl>> hotKeyControlsByKey = new Dictionary<string, List<HotKeyEditControl>>();
		/// <summary>
		/// Foreground of the Set top editor as captured in OnLoaded, used as the normal colour for
		/// every editor that does not clash.
		/// </summary>
		private Brush defaultHotKeyForeground;

		private Window parentWindow;
		private readonly Frame frame;
		private readonly ScrollViewer scrollViewer;
		private readonly NavigationView navigationView;

		/// <summary>
		/// Handle of the hosting window, filled in OnLoaded; used to read its frame bounds when
		/// placing the overlay and passed to HotkeyManager.ra1.
		/// </summary>
		private IntPtr parentWindowHwnd = IntPtr.Zero;
		/// <summary>
		/// Stays null when OnLoaded stopped before attaching the hook, which lets OnUnloaded skip
		/// unhooking.
		/// </summary>
		private HwndSource parentWindowSource;
		/// <summary>
		/// Null until OnFrameContentRendered creates the overlay; its own Closing handler sets this
		/// back to null so a later render can build a new one.
		/// </summary>
		private WtToolbar overlayWindow;

		/// <summary>
		/// True between the navigation pane's PaneOpening and PaneClosing events; while true
		/// UpdateToolBarPosition keeps the overlay hidden.
		/// </summary>
		private bool isPaneOpen = false;

		public ToolBarView() {
			this.InitializeComponent();
		}

		/// <summary>
		/// Supplies the host frame, scroll viewer and optional navigation view that OnLoaded
		/// subscribes to; without a navigation view the pane events are not used.
		/// </summary>
		public ToolBarView(ScrollViewer scrollViewer, Frame frame, NavigationView navigationView = null) : this() {
			this.frame = frame;
			this.scrollViewer = scrollViewer;
			this.navigationView = navigationView;
		}

		/// <summary>
		/// Runs for every message of the parent window. It does nothing until the overlay exists
		/// and the toolbar is enabled, never sets handled and always returns IntPtr.Zero, so the
		/// window still processes each message normally.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			if (this.overlayWindow == null || !BriroTix.Settings.Instance.ToolBar.Enabled) {
				return IntPtr.Zero;
			}

			switch (msg) {
				// Message 0x0003 re-places the overlay at once.
				case 0x0003:
					this.UpdateToolBarPosition();
					break;
				// For message 0x0005, wParam holds one of the size types listed below: a maximize
				// hides the overlay and shows it again after the default 800 ms, giving the layout
				// time to settle; any other size type re-places it at once.
				case 0x0005:
				    // SIZE_RESTORED = 0x0, SIZE_MINIMIZED = 0x1, SIZE_MAXIMIZED = 0x2
				    if (wParam.ToInt64() == 0x2)
				    {
				        this.ShowToolBarDelayed();
				    }
				    else
				    {
				        this.UpdateToolBarPosition();
				    }
				    break;
			}

			return IntPtr.Zero;
		}

		// This should be triggered on initialized and also when the user goes into the Toolbar page
		private void OnLoaded(object sender, RoutedEventArgs e) {
			this.defaultHotKeyForeground = this.HotKeySetTopEditControl.Foreground;
			this.HotKeySetTopEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop;
			this.HotKeySetAnchorEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor;
			this.HotKeyOpacityEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity;
			this.HotKeyShrinkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinShrink;
			this.HotKeyPipCropEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinCrop;
			this.HotKeyGlassEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass;
			this.HotKeySetDarkEditControl.HotKey = BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark;
			// Grouping the stored keys before any edit lets clashes among them be detected;
			// editors without a key are skipped. A page shown again starts from empty groups.
			this.hotKeyControlsByKey.Clear();
			this.RegisterHotKeyControl(this.HotKeySetTopEditControl);
			this.RegisterHotKeyControl(this.HotKeySetAnchorEditControl);
			this.RegisterHotKeyControl(this.HotKeyOpacityEditControl);
			this.RegisterHotKeyControl(this.HotKeyShrinkEditControl);
			this.RegisterHotKeyControl(this.HotKeyPipCropEditControl);
			this.RegisterHotKeyControl(this.HotKeyGlassEditControl);
			this.RegisterHotKeyControl(this.HotKeySetDarkEditControl);

			// Each editor is passed to HotKeysManager.CheckHotKeyAvailable; its boolean result is not used here,
			// unlike in TryAssignHotKey.
			HotKeysManager.CheckHotKeyAvailable(this.HotKeySetTopEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeySetAnchorEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeyOpacityEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeyShrinkEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeyPipCropEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeyGlassEditControl);
			HotKeysManager.CheckHotKeyAvailable(this.HotKeySetDarkEditControl);

			this.EnableToolbarCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.Enabled;
			this.SetTopCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetTop);
			this.AnchorCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Anchor);
			this.ShrinkCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Shrink);
			this.CropCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Crop);
			this.SetDarkCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetDark);
			this.OpacityCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Opacity);
			this.GlassCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.MenuButtons.Contains(BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Glass);

			// Only the true case is pushed; when the setting is false the switch keeps its XAML
			// default.
			if (BriroTix.Settings.Instance.ToolBar.ShowOnMinimizeHover) {
				this.ShowToolbarByHoverMinButton.IsOn = true;
			}

			// DefaultTheme and any value not listed select the Default item.
			switch (BriroTix.Settings.Instance.ToolBar.Theme) {
				case BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentBlue:
					this.ToolbarFluentBlueThemeItem.IsSelected = true;
					break;
				case BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentWhiteGray:
					this.ToolbarFluentWhiteGrayThemeItem.IsSelected = true;
					break;
				case BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentGrayFull:
					this.ToolbarFluentGrayFullThemeItem.IsSelected = true;
					break;
				case BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentBluePink:
					this.ToolbarFluentBluePinkThemeItem.IsSelected = true;
					break;
				case BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentDarkBorder:
					this.ToolbarFluentDarkBorderThemeItem.IsSelected = true;
					break;
				default:
					this.ToolbarDefaultThemeItem.IsSelected = true;
					break;
			}

			// With IsTopmost() false, a stored non-default theme is flagged by the error label;
			// ToolbarThemeCombobox_OnSelectionChanged applies the same rule to later changes.
			if (!ShellApplication.GetActivationManager().IsTopmost() && !this.ToolbarDefaultThemeItem.IsSelected) {
				this.ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Visible;
			}

			// When IsTopmost() is false the picker shows the default colour instead of the stored one,
			// and the thickness slider below likewise shows 17.
			this.ArrowColorPicker.SelectedColor = (ShellApplication.GetActivationManager().IsTopmost() ? BriroTix.Settings.Instance.ToolBar.Arrow.Color : this.GetDefaultArrowColor()).AsWindowsMediaColor();
			this.DefaultArrowOffsetLevelSlider.Value = BriroTix.Settings.Instance.ToolBar.Arrow.SideOffset;
			this.UpdateArrowOffsetText();

			this.ToolbarHoverTimeSlider.Value = BriroTix.Settings.Instance.ToolBar.HoverTime;
			this.UpdateHoverTimeText();
			this.UpdateHoverTimeResetButton();

			// Center and any unknown placement select the Center item and hide the offset panel,
			// matching ArrowPreferredLocationCombobox_OnSelectionChanged, which shows it only for
			// Left and Right.
			switch (BriroTix.Settings.Instance.ToolBar.Arrow.Placement) {
				case BriroTix.Settings.MainToolBarType.ArrowType.PlacementOptionType.Left:
					this.ArrowLeftItem.IsSelected = true;
					break;
				case BriroTix.Settings.MainToolBarType.ArrowType.PlacementOptionType.Right:
					this.ArrowRightItem.IsSelected = true;
					break;
				default:
					this.ArrowCenterItem.IsSelected = true;
					this.ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
					break;
			}

			// 17 is the default thickness on this page: the reset button writes it and hides at
			// it, and the percentage text is measured against it.
			this.ArrowThicknessSlider.Value = ShellApplication.GetActivationManager().IsTopmost() ? BriroTix.Settings.Instance.ToolBar.Arrow.Thickness : 17;
			this.UpdateArrowThicknessResetButton();
			this.ArrowDisableDragCheckbox.IsOn = BriroTix.Settings.Instance.ToolBar.Arrow.DisableDrag;

			// Each failure below logs, notifies and returns before isInitialized is set, so edits
			// on the page are ignored for this load.
			this.parentWindow = Window.GetWindow(this);
			if (this.parentWindow == null) {
				ToolBarView.Logger.ErrorAndNotify("parentWindow is null for some reason", false);
				return;
			}

			// EnsureHandle creates the native handle if the window has none yet, so the hook can
			// be attached even before the window is shown.
			this.parentWindowHwnd = new WindowInteropHelper(this.parentWindow).EnsureHandle();
			if (this.parentWindowHwnd == IntPtr.Zero) {
				ToolBarView.Logger.ErrorAndNotify("parentWindowHwnd is null for some reason", false);
				return;
			}

			this.parentWindowSource = HwndSource.FromHwnd(this.parentWindowHwnd);
			if (this.parentWindowSource == null) {
				ToolBarView.Logger.ErrorAndNotify("parentWindowSource is null for some reason", false);
				return;
			}
			// Hooks and event subscriptions are added on every load and removed in OnUnloaded,
			// keeping them paired across repeated visits.
			this.parentWindowSource.AddHook(this.WndProc);

			this.frame.ContentRendered += this.OnFrameContentRendered;
			this.scrollViewer.ScrollChanged += this.OnScrollChanged;

			if (this.navigationView != null) {
				this.navigationView.PaneOpening += this.OnPaneOpening;
				this.navigationView.PaneClosing += this.OnPaneClosing;
			}

			this.isInitialized = true;
		}

		/// <summary>
		/// Undoes OnLoaded. The overlay is closed unless the application is exiting; its Closing
		/// handler then clears overlayWindow.
		/// </summary>
		private void OnUnloaded(object sender, RoutedEventArgs e) {
			this.isInitialized = false;

			if (!ShellApplication.IsExiting()) {
				this.overlayWindow?.Close();
			}

			// Null means no hook was ever attached, so there is nothing to remove.
			if (this.parentWindowSource == null) {
				return;
			}

			this.parentWindowSource.RemoveHook(this.WndProc);
			this.frame.ContentRendered -= this.OnFrameContentRendered;
			this.scrollViewer.ScrollChanged -= this.OnScrollChanged;

			if (this.navigationView != null) {
				this.navigationView.PaneOpening -= this.OnPaneOpening;
				this.navigationView.PaneClosing -= this.OnPaneClosing;
			}
		}

		/// <summary>
		/// Creates the overlay at most once while one exists, and only while the frame is showing
		/// this page.
		/// </summary>
		private void OnFrameContentRendered(object sender, EventArgs e) {
			if (this.overlayWindow != null) {
				return;
			}

			if (this.parentWindow == null) {
				return;
			}

			if (!Equals(this.frame.Content, this)) {
				return;
			}

			// A background thread waits 800 ms without blocking the UI, then runs creation on the
			// UI thread at ApplicationIdle priority. Locking on this keeps the sleeps here and in
			// ShowToolBarDelayed from overlapping.
			new Thread(() => {
				lock (this) {
					Thread.Sleep(800); // Let the window resize
					ActionQueue.QueueManager.EnsureRunInUiThread(() => {
						// Checked again because the user may have left the page during the wait.
						if (!Equals(this.frame.Content, this)) {
							return;
						}

						// Owned by the settings window and first centred on it;
						// UpdateToolBarPosition then moves it over the preview area.
						this.overlayWindow = new WtToolbar(true, null) {
							Owner = Window.GetWindow(this),
							WindowStartupLocation = WindowStartupLocation.CenterOwner
						};
						this.overlayWindow.Closing += (s, args) => { this.overlayWindow = null; };
						// Re-places the overlay once it has rendered, so the centring uses its
						// rendered size.
						this.overlayWindow.ContentRendered += (s, args) => { this.UpdateToolBarPosition(); };
						// The overlay is created even when the toolbar is disabled but shown only
						// when enabled; EnableToolbarCheckbox_OnToggled shows it later.
						if (BriroTix.Settings.Instance.ToolBar.Enabled) {
							this.overlayWindow.Show();
							this.UpdateToolBarPosition();
						}
					}, "W5H6Y", false, DispatcherPriority.ApplicationIdle);
				}
			}) {IsBackground = true}.Start();
		}

		/// <summary>
		/// Adds an editor to the group for its current key, creating the group on first use. Only
		/// OnLoaded calls this; TryAssignHotKey repeats the grouping after an edit.
		/// </summary>
		private void RegisterHotKeyControl(HotKeyEditControl hotKeyEditControl) {
			var incompatibleHotkeyKey = hotKeyEditControl.HotKey?.ToString();
			if (incompatibleHotkeyKey == null) {
				return;
			}

			if (!this.hotKeyControlsByKey.TryGetValue(incompatibleHotkeyKey, out var incompatibleHotKeyList)) {
				incompatibleHotKeyList = new List<HotKeyEditControl>();
				this.hotKeyControlsByKey[incompatibleHotkeyKey] = incompatibleHotKeyList;
			}

			incompatibleHotKeyList.Add(hotKeyEditControl);
		}

		/// <summary>
		/// Centres the overlay over ToolbarPreviewArea and shows it only while the navigation pane
		/// is closed and the overlay's top is at or below the scroll viewer's top edge on screen.
		/// It reads overlayWindow's size, so the overlay must already exist.
		/// </summary>
		public void UpdateToolBarPosition() {
			if (!BriroTix.Settings.Instance.ToolBar.Enabled) {
				return;
			}

			// Returns when the frame shows another page, so a stale instance does not move the
			// overlay.
			if (!(this.frame.Content is ToolBarView settingsView)) {
				return;
			}

			// Calculate the middle of the ToolbarPreviewArea
			var position = settingsView.ToolbarPreviewArea.PointToScreen(new Point(0, 0));
			position.Y += this.scrollViewer.VerticalOffset;
			// Adding half the size difference to the area's screen top-left centres the overlay.
			// Example: a 400 by 120 area and a 200 by 40 overlay add 100 in X and 40 in Y.
			position.X += (settingsView.ToolbarPreviewArea.Width - this.overlayWindow.Width) / 2;
			position.Y += (settingsView.ToolbarPreviewArea.Height - this.overlayWindow.Height) / 2;

			position.Y -= (int) this.scrollViewer.VerticalOffset;

			// ToDipX and ToDipY convert the screen position into the units Left and Top use.
			this.overlayWindow.Left = WpfHelpers.ToDipX(position.X);
			this.overlayWindow.Top = WpfHelpers.ToDipY(position.Y);


			// The scroll viewer's top in window coordinates plus the window's frame top gives the
			// screen line where scrolled content starts; an overlay above that line has scrolled
			// out of view and is hidden.
			var point1 = this.scrollViewer.TranslatePoint(new Point(0, 0), this.parentWindow);
			var windowRectangle = default(Interop2.NativeMethods.NativeRect);
			WindowNative.GetExtendedFrameBounds(this.parentWindowHwnd, ref windowRectangle);

			var y = point1.Y + WpfHelpers.ToDipY(windowRectangle.Top);
			// Show and Hide are called only when visibility actually changes, so repeated scroll
			// events do not re-show a visible window.
			if (!this.isPaneOpen && this.overlayWindow.Top >= y) {
				if (!this.overlayWindow.IsVisible) {
					this.overlayWindow.Show();
				}
			}
			else {
				if (this.overlayWindow.IsVisible) {
					this.overlayWindow.Hide();
				}
			}
		}

		/// <summary>
		/// Hides the overlay now, then shows and re-places it after the delay from a background
		/// thread, so the UI stays responsive while the window settles. The maximize path uses the
		/// default 800 ms; theme changes pass 50.
		/// </summary>
		public void ShowToolBarDelayed(int delayMilliseconds = 800) {
			this.overlayWindow.Hide();
			new Thread(() => {
				lock (this) {
					Thread.Sleep(delayMilliseconds); // Let the window resize
					ActionQueue.QueueManager.EnsureRunInUiThread(() => {
						// The overlay may have been closed during the delay, which clears the field.
						if (this.overlayWindow == null) {
							return;
						}

						this.overlayWindow.Show();
						this.UpdateToolBarPosition();
					}, "DG9E0", false, DispatcherPriority.ApplicationIdle);
				}
			}) {IsBackground = true}.Start();
		}

		/// <summary>
		/// Clears the flag and re-places the overlay, which may show it again.
		/// </summary>
		private void OnPaneClosing(NavigationView sender, NavigationViewPaneClosingEventArgs e) {
			this.isPaneOpen = false;
			this.UpdateToolBarPosition();
		}

		/// <summary>
		/// The overlay is hidden as soon as the pane starts opening; UpdateToolBarPosition keeps it
		/// hidden until PaneClosing.
		/// </summary>
		private void OnPaneOpening(NavigationView sender, object e) {
			this.overlayWindow?.Hide();
			this.isPaneOpen = true;
		}

		private void OnScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (this.overlayWindow == null) {
				return;
			}

			// UpdateLayout runs first so the positions read by UpdateToolBarPosition reflect the
			// new scroll offset.
			this.scrollViewer.UpdateLayout();
			this.UpdateToolBarPosition();
		}

		/// <summary>
		/// True when no menu-button switch is on. Glass counts as off while its switch is disabled,
		/// even if it is on.
		/// </summary>
		private bool AreAllButtonsDisabled() {
			return !this.SetTopCheckbox.IsOn && !this.AnchorCheckbox.IsOn && !this.ShrinkCheckbox.IsOn && !this.CropCheckbox.IsOn && !this.SetDarkCheckbox.IsOn && !this.OpacityCheckbox.IsOn && (!this.GlassCheckbox.IsOn || !this.GlassCheckbox.IsEnabled);
		}

		/// <summary>
		/// Turning on shows the overlay, then after a 250 ms pause re-places it at ApplicationIdle
		/// and enables the toolbar through WindowManager; turning off hides the overlay and
		/// disables the toolbar at once.
		/// </summary>
		private void EnableToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			if (this.EnableToolbarCheckbox.IsOn) {
				this.overlayWindow?.Show();
				ActionQueue.QueueManager.RunInUiThreadIfAvailable(() => {
					Thread.Sleep(250); // Let the window resize and settings get saved
					ActionQueue.QueueManager.EnsureRunInUiThread(this.UpdateToolBarPosition, "ZENRZ", true, DispatcherPriority.ApplicationIdle);
					WindowManager.EnableToolbar(true, true);
				}, "HOI4A", true);
			}
			else {
				this.overlayWindow?.Hide();
				WindowManager.DisableToolbar(true, true);
			}
		}

		/// <summary>
		/// Keeps at least one toolbar button: if this change left every switch off, the switch is
		/// turned back on and the call returns. Otherwise SG7 is called when the switch is on and
		/// BGq when it is off, the overlay gets yLG, is re-placed after 250 ms, and
		/// CommandMessage(36) goes through the IPC server when one exists.
		/// </summary>
		private void ToggleMenuButton(ToggleSwitch toggleSwitch, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons menuButton) {
			if (this.AreAllButtonsDisabled()) {
				toggleSwitch.IsOn = true;
				return;
			}

			if (toggleSwitch.IsOn) {
				BriroTix.Settings.Instance.ToolBar.AddMenuButton(menuButton);
			}
			else {
				BriroTix.Settings.Instance.ToolBar.RemoveMenuButton(menuButton);
			}

			this.overlayWindow?.ApplyToolbarTheme();
			ActionQueue.QueueManager.RunInUiThreadIfAvailable(() => {
				Thread.Sleep(250); // Let the overlay update
				ActionQueue.QueueManager.EnsureRunInUiThread(this.UpdateToolBarPosition, "KCP08", true, DispatcherPriority.ApplicationIdle);
			}, "HPPGF", false);

			ShellApplication.GetIpcServer()?.SendCommand(new CommandMessage(36), false);
		}

		/// <summary>
		/// Shows the error label whenever the page holds a non-default arrow value: a thickness
		/// other than 17, or a colour whose A, R, G or B differs from the default. Example: 17 with
		/// the default colour hides it; 18 shows it.
		/// </summary>
		private void UpdateArrowActivationErrorLabel() {
			var selectedColor = this.ArrowColorPicker.SelectedColor;
			if ((int) this.ArrowThicknessSlider.Value != 17 || // not default
			    selectedColor.R != this.GetDefaultArrowColor().R || selectedColor.G != this.GetDefaultArrowColor().G ||
			    selectedColor.B != this.GetDefaultArrowColor().B || selectedColor.A != this.GetDefaultArrowColor().A) { // and not applicable with the current theme
				this.ArrowActivationErrorLabel.Visibility = Visibility.Visible;
			} else {
				this.ArrowActivationErrorLabel.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// RefreshActivation() runs before IsTopmost() is read. With IsTopmost() true the thickness is saved and applied
		/// through v7d; otherwise nothing is saved and only the error label reacts, and the next
		/// load puts the slider back to 17.
		/// </summary>
		private void ArrowThicknessSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (!this.isInitialized) {
				return;
			}

			ShellApplication.GetActivationManager().RefreshActivation();
			if (ShellApplication.GetActivationManager().IsTopmost()) {
				BriroTix.Settings.Instance.ToolBar.Arrow.Thickness = (int) this.ArrowThicknessSlider.Value;
				ToolBarHoverController.ToolBar()?.ApplyArrowSize((int) this.ArrowThicknessSlider.Value, true);
			}
			else {
				this.UpdateArrowActivationErrorLabel();
			}

			this.UpdateArrowThicknessTexts();
			this.UpdateArrowThicknessResetButton();
		}

		private void UpdateArrowThicknessResetButton() {
			this.UpdateArrowThicknessTexts();
			this.ArrowThicknessTimeResetButton.Visibility = (int) this.ArrowThicknessSlider.Value != 17 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Shows the slider value in dp and as a rounded percentage of 17. Example: 34 gives 200%,
		/// 5 gives 29% from 29.4.
		/// </summary>
		private void UpdateArrowThicknessTexts() {
			this.ArrowThicknessSliderDpText.Text = $"{(int) this.ArrowThicknessSlider.Value}dp";

			var percentage = (int) Math.Round(this.ArrowThicknessSlider.Value / 17 * 100);
			this.ArrowThicknessSliderPercentageText.Text = $"{percentage}%";
		}

		/// <summary>
		/// Writes 17 to the settings whatever IsTopmost() returns; setting the slider raises
		/// ValueChanged only if the value changed.
		/// </summary>
		private void ArrowThicknessResetButton_OnClick(object sender, RoutedEventArgs e) {
			BriroTix.Settings.Instance.ToolBar.Arrow.Thickness = 17;
			this.ArrowThicknessSlider.Value = 17;
			this.UpdateArrowThicknessResetButton();

			if (!ShellApplication.GetActivationManager().IsTopmost()) {
				this.UpdateArrowActivationErrorLabel();
			}
		}

		private void UpdateArrowOffsetText() {
			this.DefaultArrowOffsetLevelSliderText.Text = $"{(int) this.DefaultArrowOffsetLevelSlider.Value}dp";
		}

		private void UpdateHoverTimeText() {
			this.ToolbarHoverTimeSliderMillisecondsText.Text = $"{this.ToolbarHoverTimeSlider.Value}ms";
		}

		/// <summary>
		/// 500 ms is the default: the reset button shows only for other values, and its visibility
		/// is assigned only when it differs.
		/// </summary>
		private void UpdateHoverTimeResetButton() {
			if ((int) this.ToolbarHoverTimeSlider.Value == 500) // default
			{
				if (this.ToolbarHoverTimeResetButton.Visibility != Visibility.Collapsed) {
					this.ToolbarHoverTimeResetButton.Visibility = Visibility.Collapsed;
				}
			}
			else {
				if (this.ToolbarHoverTimeResetButton.Visibility != Visibility.Visible) {
					this.ToolbarHoverTimeResetButton.Visibility = Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Stores 500 and copies it to the slider; if the slider value changed, its ValueChanged
		/// handler stores it again and sends the IPC message.
		/// </summary>
		private void ToolbarHoverTimeResetButton_OnClick(object sender, RoutedEventArgs e) {
			BriroTix.Settings.Instance.ToolBar.HoverTime = 500;
			this.ToolbarHoverTimeSlider.Value = BriroTix.Settings.Instance.ToolBar.HoverTime;
			this.UpdateHoverTimeText();
			this.UpdateHoverTimeResetButton();
		}

		/// <summary>
		/// Saves the side offset as a whole number and sends CommandMessage(27) through the IPC
		/// server when one exists; the hover-time and placement handlers send the same message.
		/// </summary>
		private void DefaultArrowOffsetLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (!this.isInitialized) {
				return;
			}

			this.UpdateArrowOffsetText();

			BriroTix.Settings.Instance.ToolBar.Arrow.SideOffset = (int) this.DefaultArrowOffsetLevelSlider.Value;
			ShellApplication.GetIpcServer()?.SendCommand(new CommandMessage(27), false);
		}

		/// <summary>
		/// Saves the hover time as a whole number; the XAML slider snaps to 10 ms steps between 0
		/// and 2000.
		/// </summary>
		private void ToolbarHoverTimeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (!this.isInitialized) {
				return;
			}

			this.UpdateHoverTimeText();
			this.UpdateHoverTimeResetButton();

			BriroTix.Settings.Instance.ToolBar.HoverTime = (int) this.ToolbarHoverTimeSlider.Value;
			ShellApplication.GetIpcServer()?.SendCommand(new CommandMessage(27), false);
		}

		/// <summary>
		/// Each switch handler below ignores load-time events and then passes its own switch and
		/// button value to ToggleMenuButton.
		/// </summary>
		private void SetTopCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.SetTopCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetTop);
		}

		private void AnchorCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.AnchorCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Anchor);
		}

		private void ShrinkCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.ShrinkCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Shrink);
		}

		private void CropCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.CropCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Crop);
		}

		private void SetDarkCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.SetDarkCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.SetDark);
		}

		private void OpacityCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.OpacityCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Opacity);
		}

		private void GlassCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			this.ToggleMenuButton(this.GlassCheckbox, BriroTix.Settings.MainToolBarType.ToolbarMenuButtons.Glass);
		}

		/// <summary>
		/// Every PRO marker opens the settings window on the Pro view.
		/// </summary>
		private void ProMarker_OnMouseDown(object sender, MouseButtonEventArgs e) {
			ShellApplication.GetAppInstance().ShowSettings(WindowView.Pro);
		}

		private void Hyperlink_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			ShellApplication.GetAppInstance().ShowSettings(WindowView.ToolBarView);
		}

		/// <summary>
		/// The Default item and an empty selection both map to DefaultTheme. The overlay gets the
		/// theme through BLr and reappears 50 ms later. The theme is saved whatever IsTopmost() returns;
		/// with IsTopmost() false the label shows for any non-default theme, with it true the label
		/// hides and the hover popup closes.
		/// </summary>
		private void ToolbarThemeCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			BriroTix.Settings.MainToolBarType.ToolbarThemeType type;
			if (this.ToolbarFluentBlueThemeItem.IsSelected) {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentBlue;
			}
			else if (this.ToolbarFluentWhiteGrayThemeItem.IsSelected) {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentWhiteGray;
			}

			else if (this.ToolbarFluentGrayFullThemeItem.IsSelected) {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentGrayFull;
			}
			else if (this.ToolbarFluentBluePinkThemeItem.IsSelected) {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentBluePink;
			}
			else if (this.ToolbarFluentDarkBorderThemeItem.IsSelected) {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.FluentDarkBorder;
			}
			else {
				type = BriroTix.Settings.MainToolBarType.ToolbarThemeType.DefaultTheme;
			}

			this.overlayWindow?.SetTheme(type);
			this.ShowToolBarDelayed(50);

			BriroTix.Settings.Instance.ToolBar.Theme = type;
			ShellApplication.GetActivationManager().RefreshActivation();
			if (ShellApplication.GetActivationManager().IsTopmost()) {
				this.ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Collapsed;
				ToolBarHoverController.ClosePopup();
			}
			else {
				this.ToolbarThemeNotChangedErrorLabel.Visibility = type == BriroTix.Settings.MainToolBarType.ToolbarThemeType.DefaultTheme ? Visibility.Collapsed : Visibility.Visible;
			}

			ShellApplication.GetIpcServer()?.QueueCommand(new CommandMessage(36));
		}

		/// <summary>
		/// With IsTopmost() false the chosen colour only feeds the error label and is never saved;
		/// otherwise it is saved and passed to the current toolbar through H73.
		/// </summary>
		private void ArrowColorPicker_OnColorChanged(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			ShellApplication.GetActivationManager().RefreshActivation();
			if (!ShellApplication.GetActivationManager().IsTopmost()) {
				this.UpdateArrowActivationErrorLabel();
				return;
			}

			BriroTix.Settings.Instance.ToolBar.Arrow.Color = new BriroTix.DataUnits.Color(this.ArrowColorPicker.SelectedColor, true);
			ToolBarHoverController.ToolBar()?.ApplyArrowColor(BriroTix.Settings.Instance.ToolBar.Arrow.Color, true);
		}

		/// <summary>
		/// Unlike a picker change, the reset saves the default colour whatever IsTopmost() returns, then
		/// shows it in the picker and passes it to the current toolbar.
		/// </summary>
		private void ArrowColorResetButton_OnClick(object sender, RoutedEventArgs e) {
			BriroTix.Settings.Instance.ToolBar.Arrow.Color = BriroTix.Settings.MainToolBarType.ArrowType.GetDefaultColor();
			this.ArrowColorPicker.SelectedColor = BriroTix.Settings.Instance.ToolBar.Arrow.Color.AsWindowsMediaColor();
			if (!ShellApplication.GetActivationManager().IsTopmost()) {
				this.UpdateArrowActivationErrorLabel();
			}

			ToolBarHoverController.ToolBar()?.ApplyArrowColor(BriroTix.Settings.Instance.ToolBar.Arrow.Color, true);
		}

		/// <summary>
		/// Saves Left, Right or, for any other selection, Center; the offset panel is visible only
		/// for Left and Right.
		/// </summary>
		private void ArrowPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			if (this.ArrowLeftItem.IsSelected) {
				BriroTix.Settings.Instance.ToolBar.Arrow.Placement = BriroTix.Settings.MainToolBarType.ArrowType.PlacementOptionType.Left;
				this.ArrowOffsetDockPanel.Visibility = Visibility.Visible;
			}
			else if (this.ArrowRightItem.IsSelected) {
				BriroTix.Settings.Instance.ToolBar.Arrow.Placement = BriroTix.Settings.MainToolBarType.ArrowType.PlacementOptionType.Right;
				this.ArrowOffsetDockPanel.Visibility = Visibility.Visible;
			}
			else {
				BriroTix.Settings.Instance.ToolBar.Arrow.Placement = BriroTix.Settings.MainToolBarType.ArrowType.PlacementOptionType.Center;
				this.ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
			}

			ShellApplication.GetIpcServer()?.SendCommand(new CommandMessage(27), false);
		}

		/// <summary>
		/// Saves the switch state; turning it on also calls WindowManager.ApplyTopMostState, while
		/// turning it off does nothing more.
		/// </summary>
		private void ShowToolbarByHoverMinButton_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			BriroTix.Settings.Instance.ToolBar.ShowOnMinimizeHover = this.ShowToolbarByHoverMinButton.IsOn;
			if (BriroTix.Settings.Instance.ToolBar.ShowOnMinimizeHover) {
				WindowManager.ApplyTopMostState();
			}
		}

		private void ArrowDisableDragCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!this.isInitialized) {
				return;
			}

			BriroTix.Settings.Instance.ToolBar.Arrow.DisableDrag = this.ArrowDisableDragCheckbox.IsOn;
		}

		/// <summary>
		/// Restores the normal colour, drops the editor from its group and recolours, so an editor
		/// left alone after a clash turns back to normal.
		/// </summary>
		private void ResetHotKeyControl(HotKeyEditControl hotKeyEditControl) {
			hotKeyEditControl.Foreground = this.defaultHotKeyForeground;
			this.RemoveHotKeyControl(hotKeyEditControl);
			this.UpdateHotKeyColors();
		}

		/// <summary>
		/// Returns true only when the editor's key may be saved: a cleared key, or one that passes
		/// naP and ra1 and no other editor here shares. Example: if Set top holds a key and Anchor
		/// is given the same one, both join a group of two, turn red and false is returned, so
		/// Anchor's stored key stays as it was.
		/// </summary>
		private async Task<bool> TryAssignHotKey(HotKeyEditControl hotKeyEditControl, HotKeysManager.HotKeyAction actionId, BriroTix.DataUnits.HotKey savedHotKey) {
			if (hotKeyEditControl.HotKey == null) {
				this.ResetHotKeyControl(hotKeyEditControl);
				return true;
			}

			// A key rejected by naP is removed from the editor and nothing is saved.
			if (!HotKeysManager.CheckHotKeyAvailable(hotKeyEditControl)) {
				hotKeyEditControl.HotKey = null;
				this.ResetHotKeyControl(hotKeyEditControl);
				return false;
			}

			// A false result from ra1 returns before any regrouping, so the groups and colours
			// stay as they were.
			if (!await HotKeysManager.ResolveHotKeyConflictAsync(this.parentWindowHwnd, hotKeyEditControl, actionId, savedHotKey, new HashSet<HotKeysManager.HotKeyAction> {
				    HotKeysManager.HotKeyAction.SetTop, HotKeysManager.HotKeyAction.Opacity, HotKeysManager.HotKeyAction.Shrink, HotKeysManager.HotKeyAction.Glass, HotKeysManager.HotKeyAction.Dark, HotKeysManager.HotKeyAction.CropInteractive
			    })) {
				return false;
			}

			// Leaving the old group first means the previous key's group no longer counts this
			// editor.
			this.RemoveHotKeyControl(hotKeyEditControl);

			var hotKey = hotKeyEditControl.HotKey.ToString();
			if (!this.hotKeyControlsByKey.TryGetValue(hotKey, out var incompatibleHotKeyList)) {
				incompatibleHotKeyList = new List<HotKeyEditControl>();
				this.hotKeyControlsByKey.Add(hotKey, incompatibleHotKeyList);
			}

			incompatibleHotKeyList.Add(hotKeyEditControl);
			this.UpdateHotKeyColors();

			// A count of one means no other editor on the page shares the key.
			return incompatibleHotKeyList.Count == 1;
		}

		/// <summary>
		/// Removes the editor from the first group that holds it; an emptied group stays in place
		/// and is skipped when colouring.
		/// </summary>
		private void RemoveHotKeyControl(HotKeyEditControl hotKeyEditControl) {
			foreach (var incompatibleHotKeyList in this.hotKeyControlsByKey.Values) {
				if (incompatibleHotKeyList.Contains(hotKeyEditControl)) {
					incompatibleHotKeyList.Remove(hotKeyEditControl);
					break;
				}
			}
		}

		/// <summary>
		/// Editors in a group of one get the normal brush, editors in larger groups get red; empty
		/// groups change nothing.
		/// </summary>
		private void UpdateHotKeyColors() {
			foreach (var incompatibleHotKeyList in this.hotKeyControlsByKey.Values) {
				var brush = incompatibleHotKeyList.Count == 1 ? this.defaultHotKeyForeground : Brushes.Red;
				foreach (var hotKeyEditControl in incompatibleHotKeyList) {
					hotKeyEditControl.Foreground = brush;
				}
			}
		}

		/// <summary>
		/// isDuplicate is true when TryAssignHotKey allows saving; only then is the key stored and
		/// the overlay refreshed through hLO. The other hot-key handlers follow the same pattern
		/// for their own action.
		/// </summary>
		private async void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeySetTopEditControl, HotKeysManager.HotKeyAction.SetTop, BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = this.HotKeySetTopEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		/// <summary>
		/// Clearing empties both the editor and the stored key, then regroups and refreshes the
		/// overlay; the other Clear handlers do the same for their own key.
		/// </summary>
		private void ClearSetTopHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeySetTopEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinSetTop = null;

			this.ResetHotKeyControl(this.HotKeySetTopEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		private async void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeyOpacityEditControl, HotKeysManager.HotKeyAction.Opacity, BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = this.HotKeyOpacityEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private async void HotKeySetAnchorEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeySetAnchorEditControl, HotKeysManager.HotKeyAction.Anchor, BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor = this.HotKeySetAnchorEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearSetAnchorHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeySetAnchorEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinSetAnchor = null;

			this.ResetHotKeyControl(this.HotKeySetAnchorEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearOpacityHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeyOpacityEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinSetOpacity = null;

			this.ResetHotKeyControl(this.HotKeyOpacityEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		private async void HotKeyGlassEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeyGlassEditControl, HotKeysManager.HotKeyAction.Glass, BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass = this.HotKeyGlassEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearGlassHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeyGlassEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinSetGlass = null;

			this.ResetHotKeyControl(this.HotKeyGlassEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		private async void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeyShrinkEditControl, HotKeysManager.HotKeyAction.Shrink, BriroTix.Settings.Instance.HotKeys.ActiveWinShrink);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinShrink = this.HotKeyShrinkEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearShrinkHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeyShrinkEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinShrink = null;

			this.ResetHotKeyControl(this.HotKeyShrinkEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		private async void HotKeyPipCropEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeyPipCropEditControl, HotKeysManager.HotKeyAction.CropInteractive, BriroTix.Settings.Instance.HotKeys.ActiveWinCrop);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinCrop = this.HotKeyPipCropEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearPipCropHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeyPipCropEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinCrop = null;

			this.ResetHotKeyControl(this.HotKeyPipCropEditControl);
			this.overlayWindow?.UpdateTooltips();
		}

		/// <summary>
		/// As with the other editors, a clash leaves ActiveWinSetDark at its previous value while
		/// both clashing editors show red.
		/// </summary>
		private async void HotKeySetDarkEditControl_OnHotKeyChanged(object sender, EventArgs e) {
			var isDuplicate = await this.TryAssignHotKey(this.HotKeySetDarkEditControl, HotKeysManager.HotKeyAction.Dark, BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark);
			if (!isDuplicate) {
				return;
			}

			BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = this.HotKeySetDarkEditControl.HotKey;
			this.overlayWindow?.UpdateTooltips();
		}

		private void ClearSetDarkHotKey_OnClick(object sender, RoutedEventArgs e) {
			this.HotKeySetDarkEditControl.HotKey = null;
			BriroTix.Settings.Instance.HotKeys.ActiveWinSetDark = null;

			this.ResetHotKeyControl(this.HotKeySetDarkEditControl);
			this.overlayWindow?.UpdateTooltips();
		}
	}
}
