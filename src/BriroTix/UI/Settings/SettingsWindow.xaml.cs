/*
 * Settings window that swaps one page at a time into a frame, according to the navigation item the
 * user brings into view or invokes. Every page switch goes through the private ShowView, which
 * sets the header, navigates the frame and selects the matching item, and which skips a page of
 * the type already shown. The section passed to the constructor is shown once the navigation view
 * has loaded. Global input hooks are disabled on activation and turned back on at deactivation and
 * close, and the process render mode is reset at those same two points.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using AppCore;
using Logging;
using ModernWpf.Controls;
using Views;
using BriroTix.UI.Settings.Views;
using WpfExtensions;
using Translator = Unclassified.TxLib.Tx;

namespace BriroTix.UI.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow
    {
        #region Fields

        private static readonly AppLogger Logger = new AppLogger("R4U1N");

        /// <summary>
        /// Section that NavView_OnLoaded shows first; the constructor stores it and it never
        /// changes afterwards.
        /// </summary>
        private readonly WindowView openViewAfterLoaded;

        /// <summary>
        /// Set only by the Closed handler and never reset, so a closed instance reports true for
        /// good.
        /// </summary>
        private bool isClosed;

        #endregion

        #region Properties

        public bool GetIsClosed()
        {
            return isClosed;
        }

        private void SetIsClosed(bool value)
        {
            isClosed = value;
        }

        /// <summary>
        /// Page currently in ContentFrame, or null before the first switch; ShowView compares its
        /// type to avoid reloading the same section.
        /// </summary>
        private System.Windows.Controls.Page? openedView;

        #endregion

        public SettingsWindow(WindowView openViewAfterLoaded)
        {
            // Runs before InitializeComponent and before any header or item text is set through
            // the translator.
            ShellApplication.GetAppInstance().SetDefinedLanguage(false);

            InitializeComponent();

            this.openViewAfterLoaded = openViewAfterLoaded;
        }

        /// <summary>
        /// Resolves the window that hosts any element, returning null when the element has no
        /// window or its window is not a SettingsWindow.
        /// </summary>
        public static SettingsWindow? GetSettingsWindow(DependencyObject dependencyObject)
        {
            return Window.GetWindow(dependencyObject) as SettingsWindow;
        }

        /// <summary>
        /// Turning a Pro option on while Pro features are locked shows the Pro-only dialog and
        /// returns false, so the page switches it back off; turning it off, or with Pro features
        /// unlocked, returns true.
        /// </summary>
        public static bool PlanFeatureWarning(bool enabling)
        {
            if (!enabling || ShellApplication.GetActivationManager().IsTopmost())
                return true;

            ConfirmDialogs.ConfirmDialog.ShowProOnlyDialog();
            return false;
        }

        private void OnLoaded_AcrylicWindow(object? sender, RoutedEventArgs e)
        {
            UpdateScrollViewerHeight();
            WindowExtensions.DisableHardwareRendering(this);
        }

        public double ScrollViewerHeight
        {
            get { return (double)GetValue(ScrollViewerHeightProperty); }
            set { SetValue(ScrollViewerHeightProperty, value); }
        }

        public static readonly DependencyProperty ScrollViewerHeightProperty = DependencyProperty.Register(
            nameof(ScrollViewerHeight), typeof(double), typeof(SettingsWindow), new PropertyMetadata(0.0));

        /// <summary>
        /// Height for the ScrollViewer, which binds to this property in XAML. Example: ActualHeight
        /// 700, frame at Y 48, root grid at Y 0 gives 652. Recomputed on load and whenever the
        /// frame resizes.
        /// </summary>
        private void UpdateScrollViewerHeight()
        {
            Point rootOffset = RootGrid.TranslatePoint(new Point(0.0, 0.0), this);
            Point frameOffset = ContentFrame.TranslatePoint(new Point(0.0, 0.0), this);
            ScrollViewerHeight = ActualHeight - frameOffset.Y - rootOffset.Y;
        }

        #region Tips Settings Version Items Click Events

        /// <summary>
        /// Only the built-in settings item is handled here, and it opens the quick start page; the
        /// other sections switch through their RequestBringIntoView handlers.
        /// </summary>
        private void NavView_OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            if (args.IsSettingsInvoked)
            {
                ShowView(WindowView.None);
            }
        }

        private void GeneralItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.GeneralView);
        }

        private void FeaturesItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.FeaturesView);
        }

        private void ToolBarItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.ToolBarView);
        }

        private void HotKeysItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.HotKeysView);
        }

        private void ExclusionsItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.ExclusionsView);
        }

        private void LicenseItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.LicenseView);
        }

        private void AboutItem_OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            ShowView(WindowView.AboutView);
        }

        #endregion

        /// <summary>
        /// A view value with no case leaves the previous header in place.
        /// </summary>
        private void SetHeader(WindowView view)
        {
            switch (view)
            {
                case WindowView.None:
                    NavView.Header = Translator.T("BriroTix - Quick Start Settings");
                    break;
                case WindowView.GeneralView:
                    NavView.Header = Translator.T("General Settings");
                    break;
                case WindowView.FeaturesView:
                    NavView.Header = Translator.T("Advanced Features Settings");
                    break;
                case WindowView.HotKeysView:
                    NavView.Header = Translator.T("HotKeys Settings");
                    break;
                case WindowView.ExclusionsView:
                    NavView.Header = Translator.T("Exclusions Settings");
                    break;
                case WindowView.ToolBarView:
                    NavView.Header = Translator.T("ToolBar Settings");
                    break;
                case WindowView.LicenseView:
                    NavView.Header = Translator.T("BriroTix License");
                    break;
                case WindowView.AboutView:
                    NavView.Header = Translator.T("About BriroTix");
                    break;
            }
        }

        /// <summary>
        /// The caller always builds a new page instance, so for the section already shown that
        /// instance is dropped unused, and the current page, header and selection stay as they are.
        /// Example: invoking General twice navigates only once.
        /// </summary>
        private void ShowView(System.Windows.Controls.Page view, WindowView header, NavigationViewItem? selectedItem = null)
        {
            // Load only once (new / recreate page)
            if (openedView != null && view.GetType() == openedView.GetType())
                return;

            SetHeader(header);

            ContentFrame.Navigate(view);
            openedView = view;

            if (selectedItem != null)
                selectedItem.IsSelected = true;
        }

        /// <summary>
        /// Maps a section to a fresh page and its navigation item. The quick start page is shown
        /// only when NavView's settings item is a NavigationViewItem, and unknown values do
        /// nothing.
        /// </summary>
        public void ShowView(WindowView view)
        {
            switch (view)
            {
                case WindowView.None:
                    if (NavView.SettingsItem is not NavigationViewItem settingsViewItem)
                        break;
                    ShowView(new GettingStartedView(), WindowView.None, settingsViewItem);
                    break;
                case WindowView.GeneralView:
                    ShowView(new GeneralView(), view, GeneralItem);
                    break;
                case WindowView.ExclusionsView:
                    ShowView(new ExclusionsView(), view, ExclusionsItem);
                    break;
                case WindowView.ToolBarView:
                    // Only this page receives the window's scroll viewer, frame and navigation
                    // view.
                    ShowView(new ToolBarView(ScrollViewer, ContentFrame, NavView), view, ToolBarItem);
                    break;
                case WindowView.FeaturesView:
                    ShowView(new FeaturesView(), view, FeaturesItem);
                    break;
                case WindowView.HotKeysView:
                    ShowView(new HotKeysView(), view, HotKeysItem);
                    break;
                case WindowView.LicenseView:
                    ShowView(new LicenseView(), view, LicenseItem);
                    break;
                case WindowView.AboutView:
                    ShowView(new AboutView(), view, AboutItem);
                    break;
            }
        }


        private void OnActivated_AcrylicWindow(object? sender, EventArgs eventArgs)
        {
            ShellApplication.DisableInputHooks();
            WindowExtensions.DisableHardwareRendering(this);
        }


        private void OnClosed_AcrylicWindow(object? sender, EventArgs eventArgs)
        {
            SetIsClosed(true);
            ShellApplication.EnableInputHooks(true);
            // Resetting ProcessRenderMode affects every window in the process, not just this one.
            RenderOptions.ProcessRenderMode = RenderMode.Default;
        }

        /// <summary>
        /// Hooks come back on while another window has focus; OnActivated_AcrylicWindow turns them
        /// off again when focus returns.
        /// </summary>
        private void OnDeactivated_AcrylicWindow(object? sender, EventArgs eventArgs)
        {
            ShellApplication.EnableInputHooks(false);
            RenderOptions.ProcessRenderMode = RenderMode.Default;
        }

        private void SettingsWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScrollViewerHeight();
            WindowExtensions.DisableHardwareRendering(this);
        }

        private void NavView_OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            WindowExtensions.DisableHardwareRendering(this);
        }

        /// <summary>
        /// Renames the built-in settings item to the getting started entry and gives it a home
        /// icon, then shows the requested section; the first page is loaded here.
        /// </summary>
        private void NavView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (NavView.SettingsItem is NavigationViewItem item)
            {
                item.Content = Translator.T("Getting Started");
                item.Icon = new SymbolIcon(Symbol.Home);
            }

            ShowView(openViewAfterLoaded);
        }
    }
}
