using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using telvirix;
using d4sM;
using L47R;
using ModernWpf.Controls;
using S3;
using U8r;
using uaT;
using BriroTix.DataUnits;
using wrq;
using x4Aw;
using y4eq;
using Application = System.Windows.Application;
using Color = BriroTix.DataUnits.Color;
using HotKeyEditControl = BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl;
using Size = System.Windows.Size;
using Button = System.Windows.Controls.Button;
using n4W3;
using OBS;

namespace BriroTix.UI.Settings.Views
{
	public partial class ToolBarView : System.Windows.Controls.Page
	{
		private static readonly R4AV Log = new R4AV("71O7A");

		private Color defaultArrowColor;

		private bool isInitialized;

		public Color GetDefaultArrowColor()
		{
			// Computed on first use and kept for the page's lifetime; the colour reset button
			// calls BriroTix.Settings.Xqz.klZ.MlO() again instead.
			return defaultArrowColor ?? (defaultArrowColor = BriroTix.Settings.Xqz.klZ.MlO());
		}

		/// <summary>
		/// No change notification is raised, so the bound PRO markers keep the value read when
		/// their bindings resolve.
		/// </summary>
		public Visibility ProVersionMarkerVisibility
		{
			get
			{
				if (!YA.v4G().h49K())
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		private Brush defaultHotKeyForeground;

		/// <summary>
		/// Maps a hot-key string to the controls on this page showing it; a list with more than one
		/// control is a conflict.
		/// </summary>
		private readonly Dictionary<string, List<HotKeyEditControl>> hotKeyControlsByKey = new Dictionary<string, List<HotKeyEditControl>>();

		private Window parentWindow;

		private readonly ModernWpf.Controls.Frame settingsFrame;

		private readonly ScrollViewer toolbarConfigScrollViewer;

		private readonly ModernWpf.Controls.NavigationView navigationView;

		private IntPtr parentWindowHwnd;

		private HwndSource parentWindowSource;

		private BgE toolbarPreview;

		private bool isPaneOpen;

		public ToolBarView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// navigationView is optional; without it the pane events are not watched and isPaneOpen
		/// stays false.
		/// </summary>
		public ToolBarView(ScrollViewer toolbarConfigScrollViewer, ModernWpf.Controls.Frame settingsFrame, ModernWpf.Controls.NavigationView navigationView = null)
			: this()
		{
			this.settingsFrame = settingsFrame;
			this.toolbarConfigScrollViewer = toolbarConfigScrollViewer;
			this.navigationView = navigationView;
		}

		private IntPtr ParentWindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Nothing happens before the preview exists or while the toolbar is disabled.
			if (toolbarPreview == null || !BriroTix.Settings.mqb().ToolBar.Enabled)
			{
				return IntPtr.Zero;
			}
			switch (msg)
			{
			// Message 5 with wParam 2 hides the preview and shows it again 800 ms later. Message 5
			// with any other wParam, and message 3, only reposition it. handled is never set, so
			// every message still gets default processing.
			case 5:
				if (wParam.ToInt64() == 2)
				{
					RefreshToolbarPreview(800);
				}
				else
				{
					UpdateToolbarPreviewPosition();
				}
				break;
			case 3:
				UpdateToolbarPreviewPosition();
				break;
			}
			return IntPtr.Zero;
		}

		private void ToolBarView_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Captured before any conflict colouring so later resets can restore it.
			defaultHotKeyForeground = HotKeySetTopEditControl.Foreground;
			HotKeySetTopEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinSetTop;
			HotKeySetAnchorEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinSetAnchor;
			HotKeyOpacityEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinSetOpacity;
			HotKeyShrinkEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinShrink;
			HotKeyPipCropEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinCrop;
			HotKeyGlassEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinSetGlass;
			HotKeySetDarkEditControl.HotKey = BriroTix.Settings.mqb().HotKeys.ActiveWinSetDark;
			// Registering all seven before any edit lets the first change detect a conflict with a
			// key already shown. A page shown again starts from empty groups.
			hotKeyControlsByKey.Clear();
			RegisterHotKeyControl(HotKeySetTopEditControl);
			RegisterHotKeyControl(HotKeySetAnchorEditControl);
			RegisterHotKeyControl(HotKeyOpacityEditControl);
			RegisterHotKeyControl(HotKeyShrinkEditControl);
			RegisterHotKeyControl(HotKeyPipCropEditControl);
			RegisterHotKeyControl(HotKeyGlassEditControl);
			RegisterHotKeyControl(HotKeySetDarkEditControl);
			Ure.irO(HotKeySetTopEditControl);
			Ure.irO(HotKeySetAnchorEditControl);
			Ure.irO(HotKeyOpacityEditControl);
			Ure.irO(HotKeyShrinkEditControl);
			Ure.irO(HotKeyPipCropEditControl);
			Ure.irO(HotKeyGlassEditControl);
			Ure.irO(HotKeySetDarkEditControl);
			EnableToolbarCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.Enabled;
			SetTopCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.SetTop);
			AnchorCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.Anchor);
			ShrinkCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.Shrink);
			CropCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.Crop);
			SetDarkCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.SetDark);
			OpacityCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.Opacity);
			GlassCheckbox.IsOn = BriroTix.Settings.mqb().ToolBar.MenuButtons.Contains(BriroTix.Settings.Xqz.ToolbarMenuButtons.Glass);
			// Only turned on here; otherwise the switch keeps its default state.
			if (BriroTix.Settings.mqb().ToolBar.ShowOnMinimizeHover)
			{
				ShowToolbarByHoverMinButton.IsOn = true;
			}
			switch (BriroTix.Settings.mqb().ToolBar.Theme)
			{
			case BriroTix.Settings.Xqz.ToolbarThemeType.FluentBlue:
				ToolbarFluentBlueThemeItem.IsSelected = true;
				break;
			case BriroTix.Settings.Xqz.ToolbarThemeType.FluentWhiteGray:
				ToolbarFluentWhiteGrayThemeItem.IsSelected = true;
				break;
			case BriroTix.Settings.Xqz.ToolbarThemeType.FluentGrayFull:
				ToolbarFluentGrayFullThemeItem.IsSelected = true;
				break;
			case BriroTix.Settings.Xqz.ToolbarThemeType.FluentBluePink:
				ToolbarFluentBluePinkThemeItem.IsSelected = true;
				break;
			case BriroTix.Settings.Xqz.ToolbarThemeType.FluentDarkBorder:
				ToolbarFluentDarkBorderThemeItem.IsSelected = true;
				break;
			default:
				ToolbarDefaultThemeItem.IsSelected = true;
				break;
			}
			if (!YA.v4G().h49K() && !ToolbarDefaultThemeItem.IsSelected)
			{
				ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Visible;
			}
			ArrowColorPicker.SelectedColor = (YA.v4G().h49K() ? BriroTix.Settings.mqb().ToolBar.Arrow.Color.AsWindowsMediaColor() : GetDefaultArrowColor().AsWindowsMediaColor());
			DefaultArrowOffsetLevelSlider.Value = BriroTix.Settings.mqb().ToolBar.Arrow.SideOffset;
			UpdateArrowOffsetText();
			ToolbarHoverTimeSlider.Value = BriroTix.Settings.mqb().ToolBar.HoverTime;
			UpdateHoverTimeText();
			UpdateHoverTimeResetButton();
			switch (BriroTix.Settings.mqb().ToolBar.Arrow.Placement)
			{
			case BriroTix.Settings.Xqz.klZ.PlacementOptionType.Left:
				ArrowLeftItem.IsSelected = true;
				break;
			case BriroTix.Settings.Xqz.klZ.PlacementOptionType.Right:
				ArrowRightItem.IsSelected = true;
				break;
			// Center and any unlisted placement select Center and hide the side offset, which only
			// Left and Right show.
			default:
				ArrowCenterItem.IsSelected = true;
				ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
				break;
			}
			// While YA.v4G().h49K() is false the controls show the default thickness and colour
			// instead of the saved ones.
			ArrowThicknessSlider.Value = (YA.v4G().h49K() ? ((double)BriroTix.Settings.mqb().ToolBar.Arrow.Thickness) : 17.0);
			UpdateArrowThicknessResetButton();
			parentWindow = Window.GetWindow(this);
			if (parentWindow == null)
			{
				Log.r43X("parentWindow is null for some reason", false);
			}
			else
			{
				parentWindowHwnd = new WindowInteropHelper(parentWindow).EnsureHandle();
				if (parentWindowHwnd == IntPtr.Zero)
				{
					Log.r43X("parentWindowHwnd is null for some reason", false);
				}
				else
				{
					parentWindowSource = HwndSource.FromHwnd(parentWindowHwnd);
					if (parentWindowSource == null)
					{
						Log.r43X("parentWindowSource is null for some reason", false);
					}
					else
					{
						parentWindowSource.AddHook(ParentWindowHook);
						// These subscriptions require the three-argument constructor; with the
						// parameterless one settingsFrame and toolbarConfigScrollViewer are null
						// here.
						settingsFrame.ContentRendered += SettingsFrame_OnContentRendered;
						toolbarConfigScrollViewer.ScrollChanged += ScrollViewer_OnScrollChanged;
						if (navigationView != null)
						{
							navigationView.PaneOpening += NavigationView_OnPaneOpening;
							navigationView.PaneClosing += NavigationView_OnPaneClosing;
						}
						// Set last, after every control has its initial value, so the change
						// events raised while loading are ignored and write nothing back. If the
						// window, handle or source cannot be found it stays false, and the
						// handlers that check it stay inactive for this load.
						isInitialized = true;
					}
				}
			}
		}

		private void ToolBarView_OnUnloaded(object sender, RoutedEventArgs e)
		{
			isInitialized = false;
			if (!YA.v4A())
			{
				toolbarPreview?.Close();
			}
			// The subscriptions were made only once parentWindowSource was found, so they are
			// removed under the same condition.
			if (parentWindowSource != null)
			{
				parentWindowSource.RemoveHook(ParentWindowHook);
				settingsFrame.ContentRendered -= SettingsFrame_OnContentRendered;
				toolbarConfigScrollViewer.ScrollChanged -= ScrollViewer_OnScrollChanged;
				if (navigationView != null)
				{
					navigationView.PaneOpening -= NavigationView_OnPaneOpening;
					navigationView.PaneClosing -= NavigationView_OnPaneClosing;
				}
			}
		}

		private void SettingsFrame_OnContentRendered(object sender, EventArgs e)
		{
			if (toolbarPreview != null)
			{
				return;
			}
			if (parentWindow == null)
			{
				return;
			}
			if (!Equals(settingsFrame.Content, this))
			{
				return;
			}
			// Creation waits 800 ms on a worker thread, then runs on the dispatcher at idle
			// priority. lock(this) makes this wait and those in RefreshToolbarPreview run one
			// after another; the lock is released once the work is queued, not when it runs.
			new Thread((ThreadStart)delegate
			{
				lock (this)
				{
					Thread.Sleep(800);
					cBa.xBP(delegate
					{
						// Checked again because the user may have left the page during the delay.
						if (Equals(settingsFrame.Content, this))
						{
							toolbarPreview = new BgE(true, null)
							{
								Owner = Window.GetWindow(this),
								WindowStartupLocation = WindowStartupLocation.CenterOwner
							};
							// Clearing the field on close lets the next ContentRendered create a
							// new preview.
							toolbarPreview.Closing += delegate
							{
								toolbarPreview = null;
							};
							toolbarPreview.ContentRendered += delegate
							{
								UpdateToolbarPreviewPosition();
							};
							// When the toolbar is off the preview is created hidden, so turning it
							// on later only needs Show.
							if (BriroTix.Settings.mqb().ToolBar.Enabled)
							{
								toolbarPreview.Show();
								UpdateToolbarPreviewPosition();
							}
						}
					}, "W5H6Y", false, DispatcherPriority.ApplicationIdle);
				}
			}).Start();
		}

		private void RegisterHotKeyControl(HotKeyEditControl hotKeyEditControl)
		{
			string text = hotKeyEditControl.HotKey?.ToString();
			if (text != null)
			{
				if (!hotKeyControlsByKey.TryGetValue(text, out var value))
				{
					value = new List<HotKeyEditControl>();
					hotKeyControlsByKey[text] = value;
				}
				value.Add(hotKeyEditControl);
			}
		}

		public void UpdateToolbarPreviewPosition()
		{
			if (!BriroTix.Settings.mqb().ToolBar.Enabled || toolbarPreview == null)
			{
				return;
			}
			// Positions against the page currently in the frame, which need not be this instance;
			// nothing moves while another page is shown.
			ToolBarView toolBarView = settingsFrame.Content as ToolBarView;
			if (toolBarView == null)
			{
				return;
			}
			System.Windows.Point point = toolBarView.ToolbarPreviewArea.PointToScreen(new System.Windows.Point(0.0, 0.0));
			point.Y += toolbarConfigScrollViewer.VerticalOffset;
			// Centres the preview over the placeholder. A 400-wide area and a 300-wide preview
			// move X right by 50; the 120-high area and a 40-high preview move Y down by 40.
			point.X += (toolBarView.ToolbarPreviewArea.Width - toolbarPreview.Width) / 2.0;
			point.Y += (toolBarView.ToolbarPreviewArea.Height - toolbarPreview.Height) / 2.0;
			// The two vertical-offset adjustments cancel except for the fraction dropped by the
			// int cast. An offset of 120.6 adds 120.6 and removes 120, a net 0.6 down.
			point.Y -= (int)toolbarConfigScrollViewer.VerticalOffset;
			toolbarPreview.Left = W4WA.J4WS(point.X);
			toolbarPreview.Top = W4WA.B4WP(point.Y);
			System.Windows.Point point2 = toolbarConfigScrollViewer.TranslatePoint(new System.Windows.Point(0.0, 0.0), parentWindow);
			B4WF.a4WH.c4pO rect = default(B4WF.a4WH.c4pO);
			K47g.B47n(parentWindowHwnd, ref rect);
			// Top edge of the scroll viewer on screen: its offset inside the window plus the
			// window rectangle's top, passed through W4WA.B4WP like the preview's Top.
			double num = point2.Y + W4WA.B4WP(rect.Top);
			// The preview is shown only while the navigation pane is closed and its top is at or
			// below the scroll viewer's top, so scrolling the placeholder upward out of view hides
			// it.
			if (!isPaneOpen && toolbarPreview.Top >= num)
			{
				if (!toolbarPreview.IsVisible)
				{
					toolbarPreview.Show();
				}
			}
			else if (toolbarPreview.IsVisible)
			{
				toolbarPreview.Hide();
			}
		}

		public void RefreshToolbarPreview(int delay = 800)
		{
			if (toolbarPreview == null)
			{
				return;
			}
			// Hidden at once and shown again after delay ms. The hook uses 800 ms and the theme
			// change uses 50 ms.
			toolbarPreview.Hide();
			new Thread((ThreadStart)delegate
			{
				lock (this)
				{
					Thread.Sleep(delay);
					cBa.xBP(delegate
					{
						toolbarPreview?.Show();
						UpdateToolbarPreviewPosition();
					}, "DG9E0", false, DispatcherPriority.ApplicationIdle);
				}
			}).Start();
		}

		private void NavigationView_OnPaneClosing(ModernWpf.Controls.NavigationView sender, NavigationViewPaneClosingEventArgs args)
		{
			isPaneOpen = false;
			UpdateToolbarPreviewPosition();
		}

		/// <summary>
		/// Hidden at once. UpdateToolbarPreviewPosition keeps it hidden while isPaneOpen is set,
		/// until the pane closes.
		/// </summary>
		private void NavigationView_OnPaneOpening(ModernWpf.Controls.NavigationView sender, object args)
		{
			toolbarPreview?.Hide();
			isPaneOpen = true;
		}

		private void ScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (toolbarPreview != null)
			{
				// Layout is updated first so PointToScreen reads the scrolled position.
				toolbarConfigScrollViewer.UpdateLayout();
				UpdateToolbarPreviewPosition();
			}
		}

		private bool NoMenuButtonEnabled()
		{
			// True when no switch is on. Glass counts only while it is also enabled, so a disabled
			// Glass switch that is on does not keep the toolbar non-empty.
			if (!SetTopCheckbox.IsOn && !AnchorCheckbox.IsOn && !ShrinkCheckbox.IsOn && !CropCheckbox.IsOn && !SetDarkCheckbox.IsOn && !OpacityCheckbox.IsOn)
			{
				if (GlassCheckbox.IsOn)
				{
					return !GlassCheckbox.IsEnabled;
				}
				return true;
			}
			return false;
		}

		private void EnableToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			if (EnableToolbarCheckbox.IsOn)
			{
				toolbarPreview?.Show();
				// Shown at once; the reposition follows 250 ms later at idle priority.
				cBa.gB7(delegate
				{
					Thread.Sleep(250);
					cBa.xBP(UpdateToolbarPreviewPosition, "ZENRZ", true, DispatcherPriority.ApplicationIdle);
					d4ee.g4em(true, true);
				}, "HOI4A", true);
			}
			else
			{
				toolbarPreview?.Hide();
				d4ee.f4eF(true, true);
			}
		}

		private void UpdateMenuButton(ModernWpf.Controls.ToggleSwitch toggleSwitch, BriroTix.Settings.Xqz.ToolbarMenuButtons menuButton)
		{
			if (NoMenuButtonEnabled())
			{
				// Refuses to remove the last button. The switch goes back on, which fires Toggled
				// again and re-enters this method with one button on, so the setting is written on
				// that second pass. Settings are untouched on the refused path.
				toggleSwitch.IsOn = true;
				return;
			}
			if (toggleSwitch.IsOn)
			{
				BriroTix.Settings.mqb().ToolBar.AlX(menuButton);
			}
			else
			{
				BriroTix.Settings.mqb().ToolBar.el4(menuButton);
			}
			// Repositioning waits 250 ms and then runs at idle priority, rather than running
			// straight after kgF.
			toolbarPreview?.kgF();
			cBa.gB7(delegate
			{
				Thread.Sleep(250);
				cBa.xBP(UpdateToolbarPreviewPosition, "KCP08", true, DispatcherPriority.ApplicationIdle);
			}, "HPPGF", false);
			YA.n4m()?.I4Di(new N4s6(34), false);
		}

		private void UpdateArrowActivationError()
		{
			// The label shows when the thickness or any of the four ARGB channels differs from the
			// default, because while YA.v4G().h49K() is false the arrow handlers do not save them.
			if ((int)ArrowThicknessSlider.Value != 17)
			{
				ArrowActivationErrorLabel.Visibility = Visibility.Visible;
			}
			else if (ArrowColorPicker.SelectedColor.R != GetDefaultArrowColor().R || ArrowColorPicker.SelectedColor.G != GetDefaultArrowColor().G || ArrowColorPicker.SelectedColor.B != GetDefaultArrowColor().B || ArrowColorPicker.SelectedColor.A != GetDefaultArrowColor().A)
			{
				ArrowActivationErrorLabel.Visibility = Visibility.Visible;
			}
			else
			{
				ArrowActivationErrorLabel.Visibility = Visibility.Collapsed;
			}
		}

		private void ArrowThicknessSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (isInitialized)
			{
				if (YA.v4G().h49K())
				{
					BriroTix.Settings.mqb().ToolBar.Arrow.Thickness = (int)ArrowThicknessSlider.Value;
					R8B.KCl()?.d3a((int)ArrowThicknessSlider.Value);
				}
				else
				{
					UpdateArrowActivationError();
				}
				UpdateArrowThicknessText();
				UpdateArrowThicknessResetButton();
			}
		}

		private void UpdateArrowThicknessResetButton()
		{
			UpdateArrowThicknessText();
			ArrowThicknessTimeResetButton.Visibility = (((int)ArrowThicknessSlider.Value == 17) ? Visibility.Collapsed : Visibility.Visible);
		}

		private void UpdateArrowThicknessText()
		{
			ArrowThicknessSliderDpText.Text = $"{(int)ArrowThicknessSlider.Value}dp";
			// The percentage is relative to 17, the reset thickness: 34 shows 200%, the minimum 5
			// shows 29% (29.4 rounded), and the maximum 40 shows 235%.
			int num = (int)Math.Round(ArrowThicknessSlider.Value / 17.0 * 100.0);
			ArrowThicknessSliderPercentageText.Text = $"{num}%";
		}

		private void ArrowThicknessTimeResetButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The reset writes 17 to the setting whatever YA.v4G().h49K() returns; the slider's
			// ValueChanged then runs its own branch.
			BriroTix.Settings.mqb().ToolBar.Arrow.Thickness = 17;
			ArrowThicknessSlider.Value = 17.0;
			UpdateArrowThicknessResetButton();
			if (!YA.v4G().h49K())
			{
				UpdateArrowActivationError();
			}
		}

		private void UpdateArrowOffsetText()
		{
			DefaultArrowOffsetLevelSliderText.Text = $"{(int)DefaultArrowOffsetLevelSlider.Value}dp";
		}

		private void UpdateHoverTimeText()
		{
			// Shows the raw slider value, for example "550ms".
			ToolbarHoverTimeSliderMillisecondsText.Text = $"{ToolbarHoverTimeSlider.Value}ms";
		}

		private void UpdateHoverTimeResetButton()
		{
			// 500 ms is the reset value, and the button is hidden only while the slider sits on
			// it. The slider snaps to 50 ms steps between 0 and 2000.
			if ((int)ToolbarHoverTimeSlider.Value == 500)
			{
				if (ToolbarHoverTimeResetButton.Visibility != Visibility.Collapsed)
				{
					ToolbarHoverTimeResetButton.Visibility = Visibility.Collapsed;
				}
			}
			else if (ToolbarHoverTimeResetButton.Visibility != Visibility.Visible)
			{
				ToolbarHoverTimeResetButton.Visibility = Visibility.Visible;
			}
		}

		private void ToolbarHoverTimeResetButton_OnClick(object sender, RoutedEventArgs e)
		{
			BriroTix.Settings.mqb().ToolBar.HoverTime = 500;
			ToolbarHoverTimeSlider.Value = BriroTix.Settings.mqb().ToolBar.HoverTime;
			UpdateHoverTimeText();
			UpdateHoverTimeResetButton();
		}

		private void DefaultArrowOffsetLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (isInitialized)
			{
				UpdateArrowOffsetText();
				BriroTix.Settings.mqb().ToolBar.Arrow.SideOffset = (int)DefaultArrowOffsetLevelSlider.Value;
				YA.n4m()?.I4Di(new N4s6(25), false);
			}
		}

		private void ToolbarHoverTimeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (isInitialized)
			{
				UpdateHoverTimeText();
				UpdateHoverTimeResetButton();
				BriroTix.Settings.mqb().ToolBar.HoverTime = (int)ToolbarHoverTimeSlider.Value;
				YA.n4m()?.I4Di(new N4s6(25), false);
			}
		}

		private void SetTopCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(SetTopCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.SetTop);
			}
		}

		private void AnchorCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(AnchorCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.Anchor);
			}
		}

		private void ShrinkCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(ShrinkCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.Shrink);
			}
		}

		private void CropCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(CropCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.Crop);
			}
		}

		private void SetDarkCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(SetDarkCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.SetDark);
			}
		}

		private void OpacityCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(OpacityCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.Opacity);
			}
		}

		private void GlassCheckbox_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				UpdateMenuButton(GlassCheckbox, BriroTix.Settings.Xqz.ToolbarMenuButtons.Glass);
			}
		}

		private void Hyperlink_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			YA.J4W().lF(gal.ToolBar);
		}

		private void ToolbarThemeCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			BriroTix.Settings.Xqz.ToolbarThemeType toolbarThemeType = (ToolbarFluentBlueThemeItem.IsSelected ? BriroTix.Settings.Xqz.ToolbarThemeType.FluentBlue : (ToolbarFluentWhiteGrayThemeItem.IsSelected ? BriroTix.Settings.Xqz.ToolbarThemeType.FluentWhiteGray : (ToolbarFluentGrayFullThemeItem.IsSelected ? BriroTix.Settings.Xqz.ToolbarThemeType.FluentGrayFull : (ToolbarFluentBluePinkThemeItem.IsSelected ? BriroTix.Settings.Xqz.ToolbarThemeType.FluentBluePink : (ToolbarFluentDarkBorderThemeItem.IsSelected ? BriroTix.Settings.Xqz.ToolbarThemeType.FluentDarkBorder : BriroTix.Settings.Xqz.ToolbarThemeType.DefaultTheme)))));
			toolbarPreview?.hRq(toolbarThemeType);
			RefreshToolbarPreview(50);
			// The theme is saved whatever YA.v4G().h49K() returns; when it is false, choosing any
			// theme but Default also shows the error label.
			BriroTix.Settings.mqb().ToolBar.Theme = toolbarThemeType;
			if (YA.v4G().h49K())
			{
				ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Collapsed;
				R8B.x8w();
			}
			else
			{
				ToolbarThemeNotChangedErrorLabel.Visibility = ((toolbarThemeType != BriroTix.Settings.Xqz.ToolbarThemeType.DefaultTheme) ? Visibility.Visible : Visibility.Collapsed);
			}
			YA.n4m()?.R4DC(new N4s6(34));
		}

		private void ArrowColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			if (!YA.v4G().h49K())
			{
				UpdateArrowActivationError();
				return;
			}
			BriroTix.Settings.mqb().ToolBar.Arrow.Color = new Color(ArrowColorPicker.SelectedColor, true);
			R8B.KCl()?.i35(BriroTix.Settings.mqb().ToolBar.Arrow.Color);
		}

		private void ArrowColorResetButton_OnClick(object sender, RoutedEventArgs e)
		{
			// Writes the default colour to the setting whatever YA.v4G().h49K() returns, unlike a
			// pick in ArrowColorPicker.
			BriroTix.Settings.mqb().ToolBar.Arrow.Color = BriroTix.Settings.Xqz.klZ.MlO();
			ArrowColorPicker.SelectedColor = BriroTix.Settings.mqb().ToolBar.Arrow.Color.AsWindowsMediaColor();
			if (!YA.v4G().h49K())
			{
				UpdateArrowActivationError();
			}
			R8B.KCl()?.i35(BriroTix.Settings.mqb().ToolBar.Arrow.Color);
		}

		private void ArrowPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (isInitialized)
			{
				if (ArrowLeftItem.IsSelected)
				{
					BriroTix.Settings.mqb().ToolBar.Arrow.Placement = BriroTix.Settings.Xqz.klZ.PlacementOptionType.Left;
					ArrowOffsetDockPanel.Visibility = Visibility.Visible;
				}
				else if (ArrowRightItem.IsSelected)
				{
					BriroTix.Settings.mqb().ToolBar.Arrow.Placement = BriroTix.Settings.Xqz.klZ.PlacementOptionType.Right;
					ArrowOffsetDockPanel.Visibility = Visibility.Visible;
				}
				else
				{
					BriroTix.Settings.mqb().ToolBar.Arrow.Placement = BriroTix.Settings.Xqz.klZ.PlacementOptionType.Center;
					ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
				}
				YA.n4m()?.I4Di(new N4s6(25), false);
			}
		}

		private void ShowToolbarByHoverMinButton_OnToggled(object sender, RoutedEventArgs e)
		{
			if (isInitialized)
			{
				BriroTix.Settings.mqb().ToolBar.ShowOnMinimizeHover = ShowToolbarByHoverMinButton.IsOn;
				if (BriroTix.Settings.mqb().ToolBar.ShowOnMinimizeHover)
				{
					d4ee.o4qc();
				}
			}
		}

		private void ResetHotKeyControl(HotKeyEditControl hotKeyEditControl)
		{
			hotKeyEditControl.Foreground = defaultHotKeyForeground;
			UnregisterHotKeyControl(hotKeyEditControl);
			UpdateHotKeyConflictColors();
		}

		/// <summary>
		/// Returns true when the caller should save the control's HotKey. A null key resets the
		/// control and returns true, so the caller saves null. When Ure.irO rejects the key, the
		/// control is cleared and false is returned. When Ure.irg returns false, the registry is
		/// left as it was.
		/// </summary>
		private async Task<bool> TryApplyHotKeyAsync(HotKeyEditControl hotKeyEditControl, Ure.or5 actionId, HotKey savedHotKey)
		{
			if (hotKeyEditControl.HotKey == null)
			{
				ResetHotKeyControl(hotKeyEditControl);
				return true;
			}
			if (!Ure.irO(hotKeyEditControl))
			{
				hotKeyEditControl.HotKey = null;
				ResetHotKeyControl(hotKeyEditControl);
				return false;
			}
			if (!(await Ure.irg(parentWindowHwnd, hotKeyEditControl, actionId, savedHotKey, new HashSet<Ure.or5>
			{
				Ure.or5.SetTop,
				Ure.or5.Opacity,
				Ure.or5.Shrink,
				Ure.or5.Glass,
				Ure.or5.SetDark,
				Ure.or5.PipCrop
			})))
			{
				return false;
			}
			UnregisterHotKeyControl(hotKeyEditControl);
			// Two keys conflict when their ToString() forms are equal.
			string text = hotKeyEditControl.HotKey.ToString();
			if (!hotKeyControlsByKey.TryGetValue(text, out var value))
			{
				value = new List<HotKeyEditControl>();
				hotKeyControlsByKey.Add(text, value);
			}
			value.Add(hotKeyEditControl);
			UpdateHotKeyConflictColors();
			// The control moves to the list for its new key. The result is true only when no other
			// control on this page has the same key, so both conflicting controls turn red and
			// neither is saved.
			return value.Count == 1;
		}

		/// <summary>
		/// A control is kept in at most one list, so the search stops at the first match. Emptied
		/// lists stay in the dictionary; they have no controls to recolour.
		/// </summary>
		private void UnregisterHotKeyControl(HotKeyEditControl hotKeyEditControl)
		{
			foreach (List<HotKeyEditControl> value in hotKeyControlsByKey.Values)
			{
				if (value.Contains(hotKeyEditControl))
				{
					value.Remove(hotKeyEditControl);
					break;
				}
			}
		}

		private void UpdateHotKeyConflictColors()
		{
			foreach (List<HotKeyEditControl> value in hotKeyControlsByKey.Values)
			{
				// A key with one control keeps the foreground captured at load; two or more
				// controls on one key all turn red.
				Brush brush = ((value.Count == 1) ? defaultHotKeyForeground : Brushes.Red);
				foreach (HotKeyEditControl item in value)
				{
					item.Foreground = brush;
				}
			}
		}

		private async void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeySetTopEditControl, Ure.or5.SetTop, BriroTix.Settings.mqb().HotKeys.ActiveWinSetTop))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinSetTop = HotKeySetTopEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeySetTopClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeySetTopEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinSetTop = null;
			// Resetting after clearing unregisters the control and recolours, so a control that
			// conflicted with it returns to the normal colour if it is now alone.
			ResetHotKeyControl(HotKeySetTopEditControl);
			toolbarPreview?.Egm();
		}

		private async void HotKeyOpacityEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeyOpacityEditControl, Ure.or5.Opacity, BriroTix.Settings.mqb().HotKeys.ActiveWinSetOpacity))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinSetOpacity = HotKeyOpacityEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private async void HotKeySetAnchorEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeySetAnchorEditControl, Ure.or5.Anchor, BriroTix.Settings.mqb().HotKeys.ActiveWinSetAnchor))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinSetAnchor = HotKeySetAnchorEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeySetAnchorClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeySetAnchorEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinSetAnchor = null;
			ResetHotKeyControl(HotKeySetAnchorEditControl);
			toolbarPreview?.Egm();
		}

		private void HotKeySetOpacityClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeyOpacityEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinSetOpacity = null;
			ResetHotKeyControl(HotKeyOpacityEditControl);
			toolbarPreview?.Egm();
		}

		private async void HotKeyGlassEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeyGlassEditControl, Ure.or5.Glass, BriroTix.Settings.mqb().HotKeys.ActiveWinSetGlass))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinSetGlass = HotKeyGlassEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeySetGlassClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeyGlassEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinSetGlass = null;
			ResetHotKeyControl(HotKeyGlassEditControl);
			toolbarPreview?.Egm();
		}

		private async void HotKeyShrinkEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeyShrinkEditControl, Ure.or5.Shrink, BriroTix.Settings.mqb().HotKeys.ActiveWinShrink))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinShrink = HotKeyShrinkEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeyShrinkClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeyShrinkEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinShrink = null;
			ResetHotKeyControl(HotKeyShrinkEditControl);
			toolbarPreview?.Egm();
		}

		private async void HotKeyPipCropEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeyPipCropEditControl, Ure.or5.PipCrop, BriroTix.Settings.mqb().HotKeys.ActiveWinCrop))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinCrop = HotKeyPipCropEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeyPipCropClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeyPipCropEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinCrop = null;
			ResetHotKeyControl(HotKeyPipCropEditControl);
			toolbarPreview?.Egm();
		}

		private async void HotKeySetDarkEditControl_OnHotKeyChanged(object sender, EventArgs e)
		{
			if (await TryApplyHotKeyAsync(HotKeySetDarkEditControl, Ure.or5.SetDark, BriroTix.Settings.mqb().HotKeys.ActiveWinSetDark))
			{
				BriroTix.Settings.mqb().HotKeys.ActiveWinSetDark = HotKeySetDarkEditControl.HotKey;
				toolbarPreview?.Egm();
			}
		}

		private void HotKeySetDarkClearButton_OnClick(object sender, RoutedEventArgs e)
		{
			HotKeySetDarkEditControl.HotKey = null;
			BriroTix.Settings.mqb().HotKeys.ActiveWinSetDark = null;
			ResetHotKeyControl(HotKeySetDarkEditControl);
			toolbarPreview?.Egm();
		}
	}
}
