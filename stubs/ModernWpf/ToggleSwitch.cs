// Stand-in for ModernWpfUI's ModernWpf.Controls.ToggleSwitch: a header above a CheckBox bound to IsOn;
// every change of IsOn raises Toggled, as in ModernWpf.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ModernWpf.Controls
{
    public class ToggleSwitch : ContentControl
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).Toggled?.Invoke(d, new RoutedEventArgs())));

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(ToggleSwitch));

        public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        public event RoutedEventHandler Toggled;

        public ToggleSwitch()
        {
            var header = new ContentPresenter { Margin = new Thickness(0, 0, 0, 4) };
            header.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Header)) { Source = this });
            var box = new CheckBox();
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsOn)) { Source = this, Mode = BindingMode.TwoWay });
            Content = new StackPanel { Children = { header, box } };
            Focusable = false;
        }
    }
}
