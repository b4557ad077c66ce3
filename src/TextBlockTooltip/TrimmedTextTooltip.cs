/*
 * A TextBlock whose tooltip is a wrapping copy of its text, and which suppresses that tooltip when
 * trimming is on but nothing was cut. The copy follows Text only through a binding that exists at
 * initialization.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TextBlockTooltip
{
    public class TrimmedTextTooltip : TextBlock
    {
        protected override void OnInitialized(EventArgs e)
        {
            var textblock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            var bindingExpression = GetBindingExpression(TextProperty);
            if (bindingExpression != null) textblock.SetBinding(TextProperty, bindingExpression.ParentBinding);
            var stackpanel = new StackPanel();
            stackpanel.Children.Add(textblock);
            ToolTip = stackpanel;

            base.OnInitialized(e);
        }

        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            if (TextTrimming != TextTrimming.None) e.Handled = !IsTextTrimmed();
        }

        private bool IsTextTrimmed()
        {
            // Infinite space gives the untrimmed width; if that is wider than ActualWidth, the
            // text was cut.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return ActualWidth < DesiredSize.Width;
        }
    }
}
