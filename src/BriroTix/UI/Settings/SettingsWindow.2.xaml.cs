using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ModernWpf.Controls;
using SourceChord.FluentWPF;
using Unclassified.TxLib;
using BriroTix.Core;
using BriroTix.Diagnostics;
using BriroTix.UI.Settings.Views;
using Page = System.Windows.Controls.Page;

namespace BriroTix.UI.Settings;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : AcrylicWindow {

    #region public properties

    public double ScrollViewerHeight {
        get { return (double)GetValue(ScrollViewerHeightProperty); }
        set { SetValue(ScrollViewerHeightProperty, value); }
    }

    public bool IsClosed { get; private set; }

    #endregion

    #region private fields
    private static readonly ModuleTag _moduleTag = new ModuleTag("R4U1N");

    private readonly EGalleryView _wntEntryPoint;
    private Page _currentPage;

    public static readonly DependencyProperty ScrollViewerHeightProperty = DependencyProperty.Register(
        nameof(ScrollViewerHeight), 
        typeof(double), 
        typeof(SettingsWindow), 
        new PropertyMetadata(0.0));

    #endregion

    #region constructor
    public SettingsWindow(EGalleryView wntEntryPoint) {
        AppCore.GetCurrent().SetEnabled(false);
        this.InitializeComponent();

        this._wntEntryPoint = wntEntryPoint;
    }

    /// <summary>
    /// Returns null when ob is not inside a SettingsWindow.
    /// </summary>
    public static SettingsWindow GetSettingsWindow(DependencyObject ob) {
        Window window = Window.GetWindow(ob);
        return window as SettingsWindow;
    }

    #endregion

    #region private methods

    private void FluentWPF_Loaded(object sender, RoutedEventArgs e)
    {
        this.UpdateScrollViewerHeight();
        this.ForceRedraw();
    }
    private void UpdateScrollViewerHeight() {
        System.Windows.Point rootOffset = this.RootGrid.TranslatePoint(new System.Windows.Point(0.0, 0.0), this);
        System.Windows.Point frameOffset = this.ContentFrame.TranslatePoint(new System.Windows.Point(0.0, 0.0), this);
        // Height for the ScrollViewer, which binds to this property in XAML. Example: ActualHeight
        // 700, frame at Y 48, root grid at Y 0 gives 652. Recomputed on load and whenever the
        // frame resizes.
        this.ScrollViewerHeight = this.ActualHeight - frameOffset.Y - rootOffset.Y;
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args) {
        if (args.IsSettingsInvoked) {
            this.SelectView(EGalleryView.Welcome);
        }
    }

    #region select navigation pane item 

    /// <summary>
    /// Views not listed here keep the previous header.
    /// </summary>
    private void SetHeader(EGalleryView view) {
        switch (view) {
            case EGalleryView.Welcome: {
                this.NavView.Header = Tx.T("BriroTix - Quick Start Settings");
                break;
            }
            case EGalleryView.MAIN_SETTINGS: {
                this.NavView.Header = Tx.T("General Settings");
                break;
            }
            case EGalleryView.FeaturesView: {
                this.NavView.Header = Tx.T("Advanced Features Settings");
                break;
            }
            case EGalleryView.HotKeysView: {
                this.NavView.Header = Tx.T("HotKeys Settings");
                break;
            }
            case EGalleryView.ExclusionsView: {
                this.NavView.Header = Tx.T("Exclusions Settings");
                break;
            }
            case EGalleryView.ToolBarView: {
                this.NavView.Header = Tx.T("ToolBar Settings");
                break;
            }
            case EGalleryView.LicenseView: {
                this.NavView.Header = Tx.T("BriroTix License");
                break;
            }
            case EGalleryView.AboutView: {
                this.NavView.Header = Tx.T("About BriroTix");
                break;
            }
        }
    }

    /// <summary>
    /// Selects and opens one of the view pages in the frame
    /// </summary>
    /// <param name="view">
    /// The desired page to show in the frame.
    /// </param>
    /// <param name="viewEnum">
    /// The view whose header is shown.
    /// </param>
    /// <param name="selectedNavItem">
    /// The navigation item to mark as selected.
    /// </param>
    private void NavigateTo(Page view, EGalleryView viewEnum, NavigationViewItem selectedNavItem=null)
    {
        // skip if already selected
        if (this._currentPage != null && view.GetType() == _currentPage.GetType())
            return;

        // Header, frame and _currentPage change together. _currentPage feeds the same-type check
        // above, so asking again for the shown page drops the freshly built page and changes
        // nothing.
        this.SetHeader(viewEnum);
        this.ContentFrame.Navigate(view);
        this._currentPage = view;

        // Null leaves the navigation selection as it is.
        if (selectedNavItem != null) {
            selectedNavItem.IsSelected = true;
        }
    }

    #endregion

    /// <summary>
    /// Every call builds a new page instance; values not listed here do nothing.
    /// </summary>
    public void SelectView(EGalleryView eGalleryView) {
        switch (eGalleryView) {
            case EGalleryView.Welcome: {
                // If the settings item is not a NavigationViewItem, the Welcome page is not opened
                // at all.
                NavigationViewItem settingsItem = this.NavView.SettingsItem as NavigationViewItem;
                if (settingsItem == null) {
                    break;
                }
                this.NavigateTo(new WelcomeView(), EGalleryView.Welcome, settingsItem);
                break;
            }
            case EGalleryView.MAIN_SETTINGS: {
                this.NavigateTo(new GeneralView(), eGalleryView, this.GeneralItem);
                break;
            }
            case EGalleryView.ExclusionsView: {
                this.NavigateTo(new ExclusionsView(), eGalleryView, this.ExclusionsItem);
                break;
            }
            case EGalleryView.ToolBarView: {
                this.NavigateTo(new ToolBarView(this.ScrollViewer, this.ContentFrame, this.NavView), eGalleryView, this.ToolBarItem);
                break;
            }
            case EGalleryView.FeaturesView: {
                this.NavigateTo(new FeaturesView(), eGalleryView, this.FeaturesItem);
                break;
            }
            case EGalleryView.HotKeysView: {
                this.NavigateTo(new HotKeysView(), eGalleryView, this.HotKeysItem);
                break;
            }
            case EGalleryView.LicenseView: {
                this.NavigateTo(new LicenseView(), eGalleryView, this.LicenseItem);
                break;
            }
            case EGalleryView.AboutView: {
                this.NavigateTo(new AboutView(), eGalleryView, this.AboutItem);
                break;
            }
        }
    }

    /// <summary>
    /// Menu items open their page from RequestBringIntoView; ItemInvoked only handles the settings
    /// item.
    /// </summary>
    private void GeneralNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.MAIN_SETTINGS);
    }

    private void FeaturesNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.FeaturesView);
    }

    private void ToolBarNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.ToolBarView);
    }

    private void HotKeysNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.HotKeysView);
    }

    private void ExclusionsNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.ExclusionsView);
    }

    private void LicenseNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.LicenseView);
    }


    private void AboutNavItem_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
        this.SelectView(EGalleryView.AboutView);
    }


    #endregion

    #region Events

    private void NavView_Loaded(object sender, RoutedEventArgs e) {
        NavigationViewItem settingsItem = this.NavView.SettingsItem as NavigationViewItem;
        if (settingsItem != null) {
            settingsItem.Content = Tx.T("Getting Started");
            settingsItem.Icon = new SymbolIcon(Symbol.Home);
        }
        // The entry-point view passed to the constructor is opened only here, once the navigation
        // view has loaded.
        this.SelectView(this._wntEntryPoint);
    }

    /// <summary>
    /// Close passes true and deactivation passes false to OnSettingsWindowDeactivated. IsClosed
    /// lets holders of this window detect that it is gone.
    /// </summary>
    private void FluentWPF_Closed(object sender, EventArgs e) {
        this.IsClosed = true;
        AppCore.OnSettingsWindowDeactivated(true);
        // Resetting here keeps software rendering from a still-queued ForceRedraw from outliving
        // the window, since the mode applies to every window in the process.
        RenderOptions.ProcessRenderMode = RenderMode.Default;
    }

    private void Window_Activated(object sender, EventArgs e) {
        AppCore.OnSettingsWindowActivated();
        this.ForceRedraw();
    }

    private void Window_Deactivated(object sender, EventArgs e) {
        AppCore.OnSettingsWindowDeactivated(false);
        // Same reset as on close; the next activation calls ForceRedraw again.
        RenderOptions.ProcessRenderMode = RenderMode.Default;
    }

    private void ContentFrame_SizeChanged(object sender, SizeChangedEventArgs e) {
        this.UpdateScrollViewerHeight();
        this.ForceRedraw();
    }

    #endregion
    private void FluentWPF_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args) {
        this.ForceRedraw();
    }

    /// <summary>
    /// Forces WPF to repaint by switching the process-wide render mode to software, then restoring
    /// Default at ApplicationIdle priority once pending work is done. The guard returns while a
    /// restore is still queued, so repeated calls queue at most one restore.
    /// </summary>
    private void ForceRedraw() {
        if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
            return;

        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        this.Dispatcher.InvokeAsync<RenderMode>(delegate {

            RenderMode r = RenderMode.Default;
            RenderOptions.ProcessRenderMode = r;
            return r;
            
        }, DispatcherPriority.ApplicationIdle);

    }
}
