using System.Windows;
using System.Windows.Controls;


namespace CustomControls
{
    public class TextBlockWithTooltip : TextBlock
    {
        /// <summary>
        /// The tooltip is a separate wrapping TextBlock bound with the same Binding, so it tracks
        /// the source. Text set without a binding leaves the tooltip empty.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e)
        {
            TextBlock bl = new TextBlock { TextWrapping = TextWrapping.Wrap };

            var be = GetBindingExpression(TextProperty);

            if (be != null)
            {
                bl.SetBinding(TextProperty, be.ParentBinding);
            }

            StackPanel sp = new StackPanel();
            sp.Children.Add(bl);
            ToolTip = sp;
            base.OnInitialized(e);
        }


        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            // With trimming off, the tooltip always opens. Otherwise it is suppressed when the
            // text fits.
            if (TextTrimming != TextTrimming.None)
            {
                e.Handled = !IsTextTrimmed();
            }
        }


        private bool IsTextTrimmed()
        {
            // Measuring at infinite size gives the untrimmed width. The text is trimmed when that
            // width exceeds the rendered width.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return ActualWidth < DesiredSize.Width;
        }
    } // TextBlockWithTooltip
} // CustomControls
