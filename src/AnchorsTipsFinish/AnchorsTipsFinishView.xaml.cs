/*
 * Final anchor tips page that turns off the anchor tips setting as soon as it loads, and has a
 * check box whose unchecking turns the setting back on.
 */
using System.Windows;
using System.Windows.Controls;
using BriroTix;

namespace AnchorsTipsFinish
{
    /// <summary>
    /// Interaction logic for AnchorsTipsFinishView.xaml
    /// </summary>
    public partial class AnchorsTipsFinishPage : Page
    {
        public AnchorsTipsFinishPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reaching this page counts as having seen the tips; the check skips a redundant write
        /// when the flag is already off.
        /// </summary>
        private void View_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Settings.Instance.Features.Anchor.ShowAnchorsTips)
            {
                Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
            }
        }

        private void CheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
        }

        private void CheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.Features.Anchor.ShowAnchorsTips = true;
        }
    }
}
