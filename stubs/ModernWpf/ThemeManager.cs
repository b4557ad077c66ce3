// Stand-in for ModernWpfUI's ModernWpf.ThemeManager and ElementTheme: RequestedTheme sets a dark or
// light foreground on the control it is put on.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf
{
    public enum ElementTheme { Default, Light, Dark }

    public static class ThemeManager
    {
        public static readonly DependencyProperty RequestedThemeProperty = DependencyProperty.RegisterAttached(
            "RequestedTheme", typeof(ElementTheme), typeof(ThemeManager), new PropertyMetadata(ElementTheme.Default, OnRequestedThemeChanged));

        public static ElementTheme GetRequestedTheme(FrameworkElement element) => (ElementTheme)element.GetValue(RequestedThemeProperty);

        public static void SetRequestedTheme(FrameworkElement element, ElementTheme value) => element.SetValue(RequestedThemeProperty, value);

        private static void OnRequestedThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Control control)
                return;
            switch ((ElementTheme)e.NewValue)
            {
                case ElementTheme.Dark: control.Foreground = Brushes.White; break;
                case ElementTheme.Light: control.Foreground = Brushes.Black; break;
                default: control.ClearValue(Control.ForegroundProperty); break;
            }
        }
    }
}
