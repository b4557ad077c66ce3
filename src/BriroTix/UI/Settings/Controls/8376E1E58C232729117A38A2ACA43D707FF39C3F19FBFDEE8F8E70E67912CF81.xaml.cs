using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BriroTix.UI.Settings.Controls {
    public class LoadingAnimationControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        public LoadingAnimationControl() {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded)
                return;
            this._contentLoaded = true;
            var uri = new System.Uri("/BriroTix;component/ui/settings/controls/loadinganimationcontrol.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, uri);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                this._this = ((LoadingAnimationControl)(target));
            }
            else {
                _contentLoaded = true;
            }
        }

        private bool _contentLoaded;
        internal LoadingAnimationControl _this;
    }
}
