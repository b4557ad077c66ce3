using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views {
  /// <summary>
  /// Interaction logic for AnchorsEnableTipsView.xaml
  /// </summary>
  public partial class AnchorsEnableTipsView:Page {
    /// <summary>
    /// Always shown, between the drag page and the finish page.
    /// </summary>
    public AnchorsEnableTipsView() {
      this.InitializeComponent();
    }
  }
}
