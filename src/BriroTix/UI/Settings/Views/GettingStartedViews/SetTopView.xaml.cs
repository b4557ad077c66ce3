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
using BriroTix.UI.Settings.Data.View;
namespace BriroTix.UI.Settings.Views.GettingStartedViews {
    /// <summary>
    /// SetTopView
    /// </summary>
    public class SetTopView : System.Windows.Controls.Page, System.Windows.Markup.IComponentConnector {
        
        #pragma warning disable 649
        internal SetTopView _this;
        #pragma warning restore 649
        
        private bool _isReady;
        
        private System.Windows.Window _parentWindow;
        
        private System.IntPtr _windowHandle;

        #pragma warning disable 649
        internal ModernWpf.Controls.ToggleSwitch HighLightTopMostWinCheckbox;
        #pragma warning restore 649

        #pragma warning disable 649
        internal ModernWpf.Controls.ToggleSwitch DisableTopMostWhenMaximizedSwitch;
        #pragma warning restore 649

        #pragma warning disable 649
        internal ColorPicker.PortableColorPicker TopModeBorderColorPicker;
        #pragma warning restore 649

        #pragma warning disable 649
        internal System.Windows.Controls.Slider SetTopDefaultBorderWidthSlider;
        #pragma warning restore 649

        #pragma warning disable 649
        internal System.Windows.Controls.TextBlock SetTopDefaultBorderWidthSliderText;
        #pragma warning restore 649

        #pragma warning disable 649
        internal System.Windows.Controls.Border BorderSimulator;
        #pragma warning restore 649

        #pragma warning disable 649
        internal BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl HotKeySetTopEditControl;
        #pragma warning restore 649

        #pragma warning disable 649
        internal ModernWpf.Controls.ToggleSwitch ShowInToolbarCheckbox;
        #pragma warning restore 649

        private bool _contentLoaded;

        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                return AppServices.GetLicenseInfo().HasProPlan() ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private System.Windows.Media.Brush _defaultHotKeyForeground;
        
        public SetTopView() {
            this.InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            HighLightTopMostWinCheckbox.IsOn = BriroTix.Settings.Get().Features.SetTop.HighLight;

            DisableTopMostWhenMaximizedSwitch.IsOn = BriroTix.Settings.Get().Features.SetTop.DisableWhenMaximized;

            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Get().Features.SetTop.BorderThickness;
            UpdateBorderWidthText();
            UpdateBorderSimulator();

            ShowInToolbarCheckbox.IsOn = BriroTix.Settings.Get().ToolBar.MenuButtons.Contains(
                BriroTix.Settings.ToolBarSettings.ToolbarMenuButtons.SetTop
            );

            TopModeBorderColorPicker.SelectedColor = BriroTix.
                Settings.Get().Features.SetTop.HighLightColor.AsWindowsMediaColor();

            if (_defaultHotKeyForeground == null)
                _defaultHotKeyForeground = HotKeySetTopEditControl.Foreground;

            HotKeySetTopEditControl.HotKey = BriroTix.Settings.Get().HotKeys.ActiveWinSetTop;
            HotKeyManager.FixHotKeyContextMenuBinding(HotKeySetTopEditControl);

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
            BorderSimulator.Visibility = BriroTix.Settings.Get().Features.SetTop.HighLight
                ? Visibility.Visible
                : Visibility.Collapsed;
            BorderSimulator.BorderBrush = new System.Windows.Media.SolidColorBrush(
                BriroTix.Settings.Get().Features.SetTop.HighLightColor.AsWindowsMediaColor()
            );
            BorderSimulator.BorderThickness = new Thickness(BriroTix.Settings.Get().Features.SetTop.BorderThickness);
        }

        private void HighLightTopMostWinCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            BriroTix.Settings.Get().Features.SetTop.HighLight = ((ToggleSwitch)sender).IsOn;

            //value should be opposite to value of "HighLightTopMostWinCheckbox.IsOn"
            BriroTix.Settings.Get().Features.SetTop.ShowToggledHotKeyNotification = !((ToggleSwitch)sender)
                .IsOn;

            UpdateBorderSimulator();
            SetTopHighlighter.OnHighlightToggled();
        }

        private void DisableTopMostWhenMaximizedSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (!AppServices.GetSettingsWindow().PlanFeatureWarning(DisableTopMostWhenMaximizedSwitch.IsOn))
            {
                DisableTopMostWhenMaximizedSwitch.IsOn = false;
                return;
            }

            BriroTix.Settings.Get().Features.SetTop.DisableWhenMaximized = ((ToggleSwitch)sender).IsOn;

            SetTopHighlighter.OnDisableWhenMaximizedChanged();
        }

        private async void HotKeySetTopEditControl_OnHotKeyChanged(object sender, System.EventArgs e)
        {
            var result = await HotKeyManager.TryAssignHotKeyAsync(
                _windowHandle,
                HotKeySetTopEditControl,
                HotKeyManager.HotKeyAction.TopMost,
                BriroTix.Settings.Get().HotKeys.ActiveWinSetTop,
                new System.Collections.Generic.HashSet<HotKeyManager.HotKeyAction> { HotKeyManager.HotKeyAction.TopMost }
            );
            if (!result)
                return;

            HotKeySetTopEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Get().HotKeys.ActiveWinSetTop = HotKeySetTopEditControl.HotKey;
        }

        private void EnsureHighLightEnabled()
        {
            if (!HighLightTopMostWinCheckbox.IsOn)
            {
                HighLightTopMostWinCheckbox.IsOn = true;
                BriroTix.Settings.Get().Features.SetTop.HighLight = true;
            }
        }
        private void TopModeBorderColorPicker_ColorChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            EnsureHighLightEnabled();

            BriroTix.Settings.Get().Features.SetTop.HighLightColor =
                new BriroTix.DataUnits.Color(TopModeBorderColorPicker.SelectedColor, true);

            UpdateBorderSimulator();
            SetTopHighlighter.OnBorderChanged();
        }
        
        
        private void ClearHotKeyButton_Click(object sender, RoutedEventArgs e)
        {
            HotKeySetTopEditControl.HotKey = null;
            HotKeySetTopEditControl.Foreground = _defaultHotKeyForeground;
            BriroTix.Settings.Get().HotKeys.ActiveWinSetTop = null;
        }

        private void ShowInToolbarCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isReady)
                return;

            if (ShowInToolbarCheckbox.IsOn)
            {
                BriroTix.Settings.Get().ToolBar.AddMenuButton(BriroTix.Settings.
                    ToolBarSettings.ToolbarMenuButtons.SetTop);
            }
            else
            {
                BriroTix.Settings.Get().ToolBar.RemoveMenuButton(BriroTix.
                    Settings.ToolBarSettings.ToolbarMenuButtons.SetTop);
            }

            AppServices.GetBriroTixContext()?.PostEvent(new AppEvent(25), false);
        }

        private void ToolBarSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            AppServices.GetSettingsWindow().Navigate(ViewName.ToolBarView);
        }
        
        private void ProVersionMarker_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AppServices.GetSettingsWindow().Navigate(ViewName.LicensingView);
        }

        private void ResetBorderColorButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureHighLightEnabled();

            BriroTix.Settings.Get().Features.SetTop.HighLightColor =
                new BriroTix.DataUnits.Color(255, 0, 0, 255);

            TopModeBorderColorPicker.SelectedColor = BriroTix.Settings.Get().Features.SetTop.HighLightColor.AsWindowsMediaColor();

            UpdateBorderSimulator();
            SetTopHighlighter.OnBorderChanged();
        }

        private void SetTopDefaultBorderWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isReady)
                return;

            EnsureHighLightEnabled();

            BriroTix.Settings.Get().Features.SetTop.BorderThickness =
                Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);

            UpdateBorderWidthText();

            UpdateBorderSimulator();
            SetTopHighlighter.OnBorderChanged();
        }

        private void UpdateBorderWidthText()
        {
            SetTopDefaultBorderWidthSliderText.Text = string.Format(
                "{0}", BriroTix.Settings.Get().Features.SetTop.BorderThickness);
        }

        private void ResetBorderWidthButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureHighLightEnabled();

            BriroTix.Settings.Get().Features.SetTop.BorderThickness = 2;

            SetTopDefaultBorderWidthSlider.Value = BriroTix.Settings.Get().Features.SetTop.BorderThickness;

            UpdateBorderSimulator();
            UpdateBorderWidthText();
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/BriroTix;component/ui/settings/views/gettingstartedviews/settopview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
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
            this._this = ((SetTopView)(target));

            #line 11 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this._this.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);

            #line default
            #line hidden

            #line 17 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this._this.Unloaded += new System.Windows.RoutedEventHandler(this.OnUnloaded);

            #line default
            #line hidden
            return;
            case 2:
            this.HighLightTopMostWinCheckbox = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 26 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this.HighLightTopMostWinCheckbox.Toggled += new System.Windows.RoutedEventHandler(this.HighLightTopMostWinCheckbox_Toggled);

            #line default
            #line hidden
            return;
            case 3:
            this.DisableTopMostWhenMaximizedSwitch = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 49 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this.DisableTopMostWhenMaximizedSwitch.Toggled += new System.Windows.RoutedEventHandler(this.DisableTopMostWhenMaximizedSwitch_Toggled);

            #line default
            #line hidden
            return;
            case 4:
            this.TopModeBorderColorPicker = ((ColorPicker.PortableColorPicker)(target));

            #line 62 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this.TopModeBorderColorPicker.ColorChanged += new System.Windows.RoutedEventHandler(this.TopModeBorderColorPicker_ColorChanged);

            #line default
            #line hidden
            return;
            case 5:

            #line 79 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetBorderColorButton_Click);

            #line default
            #line hidden
            return;
            case 6:
            this.SetTopDefaultBorderWidthSlider = ((System.Windows.Controls.Slider)(target));

            #line 98 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this.SetTopDefaultBorderWidthSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SetTopDefaultBorderWidthSlider_ValueChanged);

            #line default
            #line hidden
            return;
            case 7:
            this.SetTopDefaultBorderWidthSliderText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 8:

            #line 109 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetBorderWidthButton_Click);

            #line default
            #line hidden
            return;
            case 9:
            this.BorderSimulator = ((System.Windows.Controls.Border)(target));
            return;
            case 10:
            this.HotKeySetTopEditControl = ((BriroTix.UI.Settings.Controls.HotKeyControl.HotKeyEditControl)(target));
            return;
            case 11:

            #line 136 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearHotKeyButton_Click);

            #line default
            #line hidden
            return;
            case 12:
            this.ShowInToolbarCheckbox = ((ModernWpf.Controls.ToggleSwitch)(target));

            #line 156 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this.ShowInToolbarCheckbox.Toggled += new System.Windows.RoutedEventHandler(this.ShowInToolbarCheckbox_Toggled);

            #line default
            #line hidden
            return;
            case 13:

            #line 160 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ToolBarSettingsButton_Click);

            #line default
            #line hidden
            return;
            }
            
            #line 14 "..\..\..\..\..\..\ui\settings\views\gettingstartedviews\SetTopView.xaml"
            this._contentLoaded = true;
            
            #line default
            #line hidden
        }
    }
}
