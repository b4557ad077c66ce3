using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views {
  /// <summary>
  /// Interaction logic for AnchorsTipsFinishView.xaml
  /// </summary>
  public partial class AnchorsTipsFinishView:Page {
    public AnchorsTipsFinishView() {
      this.InitializeComponent();
    }

    /// <summary>
    /// Reaching this page turns the tips off even if the box is never touched. Only unchecking the
    /// box turns them back on.
    /// </summary>
    private void OnLoaded(object sender,RoutedEventArgs args) {
      if (BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips) {
        BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
      }
    }

    private void OnDontShowAgainChecked(object sender,RoutedEventArgs args) {
      BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = false;
    }

    private void OnDontShowAgainUnchecked(object sender,RoutedEventArgs args) {
      BriroTix.Settings.Instance.Features.Anchor.ShowAnchorsTips = true;
    }
  }
}
