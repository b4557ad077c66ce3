using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views {
  /// <summary>
  /// Interaction logic for AnchorsDragTipsView.xaml
  /// </summary>
  public partial class AnchorsDragTipsView:Page {
    /// <summary>
    /// Always shown, as the first page or as the third after the shortcut pages.
    /// </summary>
    public AnchorsDragTipsView() {
      this.InitializeComponent();
    }

    // ReSharper disable once UnusedMember.Local
    private void OnSelectionChanged(object sender,SelectionChangedEventArgs args) {
    }
  }
}
