using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;

#pragma warning disable 1591

namespace BriroTix.UI.Settings.Views.GettingStartedViews {
    /// <summary>
    /// DarkModeView
    /// </summary>
    public class DarkModeView : System.Windows.Controls.Page, System.Windows.Markup.IComponentConnector {
        
        private bool _isReady;
        
        private System.Windows.Media.Brush _defaultHotKeyForeground;

        private System.IntPtr _windowHandle;

        
        #pragma warning disable 649
        internal DarkModeView _this;
        
        internal System.Windows.Controls.Image LivePreviewDemoGif;
        
        internal ModernWpf.Controls.ToggleSwitch ShowInToolbarCheckbox;
        
        internal BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl HotKeyEditControl;
        
        internal ModernWpf.Controls.ToggleSwitch FilterImages;
        
        internal ModernWpf.Controls.ToggleSwitch KeepColors;
        
        internal ModernWpf.Controls.ToggleSwitch AutoDisableWhenWindowDark;
        #pragma warning restore 649

        private bool _contentLoaded;

        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                return AppServices.GetLicenseInfo().HasProPlan() ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        
        public DarkModeView() {
            this.InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _defaultHotKeyForeground = HotKeyEditControl.Foreground;

            ShowInToolbarCheckbox.IsOn = BriroTix.Settings.Get().ToolBar.MenuButtons.Contains(
              BriroTix.Settings.ToolBarSettings.ToolbarMenuButtons.SetDark);

            HotKeyEditControl.HotKey = BriroTix.Settings.Get().HotKeys.ActiveWinSetDark;
            HotKeyManager.FixHotKeyContextMenuBinding(HotKeyEditControl);
            FilterImages.IsOn = BriroTix.Settings.Get().Features.DarkMode.FilterImagesV2;
            KeepColors.IsOn = BriroTix.Settings.Get().Features.DarkMode.FixColors;
            AutoDisableWhenWindowDark.IsOn = BriroTix.Settings.Get().Features.DarkMode.AutoDisable;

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
                BriroTix.Settings.Get().ToolBar.AddMenuButton(BriroTix.
                    Settings.ToolBarSettings.ToolbarMenuButtons.SetDark);
            }
            else
            {
                BriroTix.Settings.Get().ToolBar.RemoveMenuButton(BriroTix.
                    Settings.ToolBarSettings.ToolbarMenuButtons.SetDark);
            }

            AppServices.GetBriroTixContext()?.PostEvent(new AppEvent(25), false);
        }

        private void ToolBarSettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppServices.GetSettingsWindow().Navigate(BriroTix.UI.Settings.Data.View.ViewName.ToolBarView);
        }

        private async void HotKeyEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var result = await HotKeyManager.TryAssignHotKeyAsync(
                     _windowHandle,
                     HotKeyEditControl,
                     HotKeyManager.HotKeyAction.SetDark,
                     BriroTix.Settings.Get().HotKeys.ActiveWinSetDark,
                     new System.Collections.Generic.HashSet<HotKeyManager.HotKeyAction> { HotKeyManager.HotKeyAction.SetDark }
                 );

            if (!result)
                return;

            HotKeyEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Get().HotKeys.ActiveWinSetDark = HotKeyEditControl.HotKey;
        }

        private void ClearHotKeyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HotKeyEditControl.HotKey = null;
            HotKeyEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Get().HotKeys.ActiveWinSetDark = null;
        }

        private void FilterImages_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!AppServices.GetSettingsWindow().PlanFeatureWarning(FilterImages.IsOn))
            {
                FilterImages.IsOn = false;
                return;
            }

            BriroTix.Settings.Get().Features.DarkMode.FilterImagesV2 = FilterImages.IsOn;
            AppServices.GetBriroTixContext()?.PostEvent(new AppEvent(25), false);
        }

        private void KeepColors_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!AppServices.GetSettingsWindow().PlanFeatureWarning(KeepColors.IsOn))
            {
                KeepColors.IsOn = false;
                return;
            }

            BriroTix.Settings.Get().Features.DarkMode.FixColors = KeepColors.IsOn;
            AppServices.GetBriroTixContext()?.PostEvent(new AppEvent(25), false);
        }

        private void AutoDisableWhenWindowDark_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!AppServices.GetSettingsWindow().PlanFeatureWarning(AutoDisableWhenWindowDark.IsOn))
            {
                AutoDisableWhenWindowDark.IsOn = false;
                return;
            }

            BriroTix.Settings.Get().Features.DarkMode.AutoDisable = AutoDisableWhenWindowDark.IsOn;
            AppServices.GetBriroTixContext()?.PostEvent(new AppEvent(25), false);
        }

        private void ProVersionMarker_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppServices.GetSettingsWindow().Navigate(BriroTix.UI.Settings.Data.View.ViewName.LicensingView);
        }

        private void FeaturesLink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppServices.GetSettingsWindow().Navigate(BriroTix.UI.Settings.Data.View.ViewName.FeaturesView);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/BriroTix;component/ui/settings/views/gettingstartedviews/darkmodeview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this._this = ((DarkModeView)(target));

            #line 11 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this._this.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);

            #line default
            #line hidden

            #line 17 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this._this.Unloaded += new System.Windows.RoutedEventHandler(this.OnUnloaded);

            #line default
            #line hidden
            return;
            case 2:
            this.LivePreviewDemoGif = ((System.Windows.Controls.Image)(target));
            return;
            case 3:
            this.ShowInToolbarCheckbox = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 23 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this.ShowInToolbarCheckbox.Toggled += new System.Windows.RoutedEventHandler(this.ShowInToolbarCheckbox_Toggled);

            #line default
            #line hidden
            return;
            case 4:

            #line 41 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ToolBarSettingsButton_Click);

            #line default
            #line hidden
            return;
            case 5:
            this.HotKeyEditControl = ((BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl)(target));
            return;
            case 6:

            #line 54 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearHotKeyButton_Click);

            #line default
            #line hidden
            return;
            case 7:
            this.FilterImages = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 77 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this.FilterImages.Toggled += new System.Windows.RoutedEventHandler(this.FilterImages_Toggled);

            #line default
            #line hidden
            return;
            case 8:

            #line 87 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.ContentControl)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.ProVersionMarker_MouseDown);

            #line default
            #line hidden
            return;
            case 9:
            this.KeepColors = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 112 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this.KeepColors.Toggled += new System.Windows.RoutedEventHandler(this.KeepColors_Toggled);

            #line default
            #line hidden
            return;
            case 10:

            #line 126 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.ContentControl)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.ProVersionMarker_MouseDown);

            #line default
            #line hidden
            return;
            case 11:
            this.AutoDisableWhenWindowDark = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 144 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this.AutoDisableWhenWindowDark.Toggled += new System.Windows.RoutedEventHandler(this.AutoDisableWhenWindowDark_Toggled);

            #line default
            #line hidden
            return;
            case 12:

            #line 154 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.ContentControl)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.ProVersionMarker_MouseDown);

            #line default
            #line hidden
            return;
            case 13:

            #line 161 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.FeaturesLink_MouseLeftButtonDown);

            #line default
            #line hidden
            return;
            }
            
            #line 14 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\DarkModeView.xaml"
            this._contentLoaded = true;
            
            #line default
            #line hidden
        }
    }
}
