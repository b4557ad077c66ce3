using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;

namespace BriroTix.UI.Wizards.AnchorsTipsWizard.Views
{
    public partial class AnchorsTipsFinishView : Page
    {
        public AnchorsTipsFinishView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reaching the finish page turns tips off; only unticking the box turns them back on.
        /// </summary>
        private void OnLoaded(object a, System.Windows.RoutedEventArgs b)
        {
            if (BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips)
                BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
        }

        private void OnDontShowAgainChecked(object a, System.Windows.RoutedEventArgs b)
        {
            BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
        }

        /// <summary>
        /// Unticking restores tips, undoing the switch-off done on load.
        /// </summary>
        private void OnDontShowAgainUnchecked(object a, System.Windows.RoutedEventArgs b)
        {
            BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = true;
        }
    }
}
