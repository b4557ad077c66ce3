/*
 * Formats number box values as the number followed by the translated "Units", and parses text back
 * by taking its first run of digits.
 */
using ModernWpf.Controls;
using System.Text.RegularExpressions;
using Unclassified.TxLib;
using Translator = Unclassified.TxLib.Tx;

namespace BriroTix.UI.Settings.Controls.FeatureHotKeys
{
    public class OpacityHotKeyScrollPercentageFormatter: INumberBoxNumberFormatter
    {
        /// <summary>
        /// Formatted show text
        /// </summary>
        public string FormatDouble(double value)
        {
            return string.Format("{0} {1}", value, Translator.T("Units"));
        }

        /// <summary>
        /// Parse the text entered by existing numbers
        /// </summary>
        public double? ParseDouble(string text)
        {
            // Example: "12 Units" gives 12, "-3" gives 3 and "1.5" gives 1, because only the first
            // run of digits is taken.
            var match = Regex.Match(text, @"\d+");
            if (match.Success && double.TryParse(match.Value, out var value))
            {
                return value;
            }

            // Text with no digits gives 10, the same value the opacity control starts with when no
            // hotkey is stored.
            return 10;
        }
    }
}
