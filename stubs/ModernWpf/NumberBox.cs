// Stand-in for ModernWpfUI's ModernWpf.Controls.NumberBox, INumberBoxNumberFormatter and
// NumberBoxValueChangedEventArgs: a TextBox whose text is read as Value on Enter or on leaving it,
// through NumberFormatter when one is set, and kept between Minimum and Maximum.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModernWpf.Controls
{
    public interface INumberBoxNumberFormatter
    {
        string FormatDouble(double value);

        double? ParseDouble(string text);
    }

    public sealed class NumberBoxValueChangedEventArgs : EventArgs
    {
        internal NumberBoxValueChangedEventArgs(double oldValue, double newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double OldValue { get; }

        public double NewValue { get; }
    }

    public class NumberBox : ContentControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumberBox),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumberBox)d).OnValueChanged((double)e.OldValue, (double)e.NewValue), CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumberBox),
            new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumberBox),
            new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty NumberFormatterProperty = DependencyProperty.Register(nameof(NumberFormatter), typeof(INumberBoxNumberFormatter), typeof(NumberBox),
            new PropertyMetadata(null, (d, e) => ((NumberBox)d).ShowValue()));

        private readonly TextBox textBox = new TextBox();

        public NumberBox()
        {
            Content = textBox;
            Focusable = false;
            textBox.LostFocus += (s, e) => Commit();
            textBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                    Commit();
            };
        }

        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public INumberBoxNumberFormatter NumberFormatter { get => (INumberBoxNumberFormatter)GetValue(NumberFormatterProperty); set => SetValue(NumberFormatterProperty, value); }

        public event TypedEventHandler<NumberBox, NumberBoxValueChangedEventArgs> ValueChanged;

        private void OnValueChanged(double oldValue, double newValue)
        {
            ShowValue();
            ValueChanged?.Invoke(this, new NumberBoxValueChangedEventArgs(oldValue, newValue));
        }

        /// <summary>Keeps Value between Minimum and Maximum; NaN (no value) stays.</summary>
        private static object CoerceValue(DependencyObject d, object value)
        {
            var box = (NumberBox)d;
            return Math.Max(box.Minimum, Math.Min(box.Maximum, (double)value));
        }

        private void ShowValue()
        {
            textBox.Text = double.IsNaN(Value) ? string.Empty
                : NumberFormatter?.FormatDouble(Value) ?? Value.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>Text that can't be read as a number leaves Value as it is.</summary>
        private void Commit()
        {
            double? parsed = NumberFormatter != null ? NumberFormatter.ParseDouble(textBox.Text)
                : double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) ? number : null;
            if (parsed == null)
                return;
            Value = parsed.Value;
            ShowValue();
        }
    }
}
