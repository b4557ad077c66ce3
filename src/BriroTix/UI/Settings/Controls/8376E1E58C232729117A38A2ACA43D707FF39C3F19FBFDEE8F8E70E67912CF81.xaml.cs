using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BriroTix.UI.Settings.Controls {
    public partial class LoadingAnimationControl : System.Windows.Controls.UserControl {
        public LoadingAnimationControl() {
            InitializeComponent();
        }
    }
}
