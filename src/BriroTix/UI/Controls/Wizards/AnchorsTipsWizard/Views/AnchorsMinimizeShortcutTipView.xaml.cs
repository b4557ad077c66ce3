using System.Windows;
using System.Windows.Controls;

namespace BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views {
  /// <summary>
  /// Interaction logic for AnchorsMinimizeShortcutTipView.xaml
  /// </summary>
  public partial class AnchorsMinimizeShortcutTipView:Page {
    public AnchorsMinimizeShortcutTipView() {
      this.InitializeComponent();

    }

    bool isInitialized;

    // We need some flags to prevent the event handlers from reacting on programmatic changes of the input
    // control values at initialization of the form. The Loaded event occurs before any other events, so we
    // will set the flags in the Loaded event and reset them in the Unloaded event...

    void OnLoaded(object sender,RoutedEventArgs args) {
      // If neither button minimizes, no item is preselected.
      if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation==BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) {
        RightClickOption.IsSelected = true;
      } else if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation==BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) {
        MiddleClickOption.IsSelected = true;
      }

      // This is set only after the preselection, so that programmatic change does not write the
      // settings back.
      isInitialized = true;
    }

    void OnUnloaded(object sender,RoutedEventArgs args) {
      isInitialized = false;
    }

    void OnSelectionChanged(object sender,SelectionChangedEventArgs args) {
      if (! isInitialized) {
        return;
      }

      // Minimize stays on exactly one button. The chosen button gets minimize, and if the other
      // button had minimize, it takes close instead.
      if (RightClickOption.IsSelected) {
        // Swap middle => right
        BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
        if (BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) {
          BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
        }
      } else if (MiddleClickOption.IsSelected) {
        // Swap right => middle
        BriroTix.Settings.Instance.Features.Anchor.MiddleClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow;
        if (BriroTix.Settings.Instance.Features.Anchor.RightClickOperation == BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) {
          BriroTix.Settings.Instance.Features.Anchor.RightClickOperation = BriroTix.Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow;
        }
      }
    }
  }
}
