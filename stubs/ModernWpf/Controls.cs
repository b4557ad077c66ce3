// Stand-in for ModernWpfUI's ModernWpf.Controls.Frame (a WPF Frame without the navigation bar),
// RadioButtons (a vertical list of RadioButton) and ProgressRing (a turning arc while IsActive).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace ModernWpf.Controls
{
    public class Frame : System.Windows.Controls.Frame
    {
        public Frame()
        {
            NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }
    }

    public class RadioButtons : System.Windows.Controls.ItemsControl
    {
    }

    public class ProgressRing : FrameworkElement
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, e) => ((ProgressRing)d).OnIsActiveChanged()));

        private readonly RotateTransform spin = new RotateTransform();

        public ProgressRing()
        {
            RenderTransform = spin;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }

        private void OnIsActiveChanged()
        {
            spin.BeginAnimation(RotateTransform.AngleProperty,
                IsActive ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - 1;
            if (!IsActive || r <= 0)
                return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                ctx.ArcTo(new Point(c.X - r, c.Y), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(SystemColors.HighlightBrush, 2), arc);
        }
    }
}
