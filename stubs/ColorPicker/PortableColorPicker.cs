// Stand-in for PixiEditor's ColorPicker (ColorPicker.dll): PortableColorPicker is a swatch button of
// SelectedColor that opens a popup with alpha, red, green and blue sliders; every change of
// SelectedColor raises ColorChanged.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ColorPicker
{
    public class PortableColorPicker : ContentControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(PortableColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((PortableColorPicker)d).OnSelectedColorChanged()));

        public static readonly RoutedEvent ColorChangedEvent = EventManager.RegisterRoutedEvent(nameof(ColorChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PortableColorPicker));

        private readonly ToggleButton swatch = new ToggleButton { Background = new SolidColorBrush(Colors.Black) };
        private readonly Slider[] channels = new Slider[4];
        private bool showing;

        public PortableColorPicker()
        {
            var sliders = new StackPanel { Width = 200, Margin = new Thickness(8), Background = SystemColors.WindowBrush };
            for (int i = 0; i < channels.Length; i++)
            {
                sliders.Children.Add(new TextBlock { Text = "ARGB"[i].ToString() });
                channels[i] = new Slider { Minimum = 0, Maximum = 255, Value = i == 0 ? 255 : 0, IsSnapToTickEnabled = true, TickFrequency = 1 };
                channels[i].ValueChanged += OnChannelChanged;
                sliders.Children.Add(channels[i]);
            }
            var popup = new Popup { Child = new Border { Child = sliders, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) }, PlacementTarget = swatch, StaysOpen = false };
            swatch.Checked += (s, e) => popup.IsOpen = true;
            popup.Closed += (s, e) => swatch.IsChecked = false;
            Content = swatch;
            Focusable = false;
        }

        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        public event RoutedEventHandler ColorChanged { add => AddHandler(ColorChangedEvent, value); remove => RemoveHandler(ColorChangedEvent, value); }

        private void OnChannelChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!showing)
                SelectedColor = Color.FromArgb((byte)channels[0].Value, (byte)channels[1].Value, (byte)channels[2].Value, (byte)channels[3].Value);
        }

        private void OnSelectedColorChanged()
        {
            var color = SelectedColor;
            swatch.Background = new SolidColorBrush(color);
            showing = true;
            channels[0].Value = color.A;
            channels[1].Value = color.R;
            channels[2].Value = color.G;
            channels[3].Value = color.B;
            showing = false;
            RaiseEvent(new RoutedEventArgs(ColorChangedEvent, this));
        }
    }
}
