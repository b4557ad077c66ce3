// Stand-in for FontAwesome.WPF: ImageAwesome draws the two icons the program uses (Spinner,
// ArrowRight) as vector paths, turning while Spin is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon { None, ArrowRight, Spinner }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((ImageAwesome)d).Draw()));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(ImageAwesome),
            new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).OnSpinChanged()));

        private readonly RotateTransform spin = new RotateTransform();

        public ImageAwesome()
        {
            RenderTransform = spin;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public FontAwesomeIcon Icon { get => (FontAwesomeIcon)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        public bool Spin { get => (bool)GetValue(SpinProperty); set => SetValue(SpinProperty, value); }

        private void Draw()
        {
            string path = Icon switch
            {
                FontAwesomeIcon.Spinner => "M 8,1 A 7,7 0 1 1 1,8",
                FontAwesomeIcon.ArrowRight => "M 1,8 H 14 M 9,3 L 14,8 L 9,13",
                _ => null,
            };
            Source = path == null ? null
                : new DrawingImage(new GeometryDrawing(null, new Pen(SystemColors.ControlTextBrush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse(path)));
        }

        private void OnSpinChanged()
        {
            spin.BeginAnimation(RotateTransform.AngleProperty,
                Spin ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
        }
    }
}
