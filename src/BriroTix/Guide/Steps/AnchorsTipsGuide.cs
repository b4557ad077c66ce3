using System.ComponentModel;
using ein;
using Unclassified.TxLib;
using BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views;

namespace BriroTix.Guide.Steps {
  /// <summary>
  /// At most one guide is open at a time. The two shortcut pages appear only when both minimize and
  /// close are bound to a mouse button.
  /// </summary>
  public class AnchorsTipsGuide:AiR {
    private static AnchorsTipsGuide instance;
    public AnchorsTipsGuide():base(Tx.T($"BriroTix Tips"),null) {
      this.Width = this.MinWidth = 830;
      this.Height = 770;

      if (ShouldShowShortcutTips()) {
        this.Kio().Add(new AnchorsMinimizeShortcutTipView());
        this.Kio().Add(new AnchorsCloseShortcutTipView());
      }

      this.Kio().Add(new AnchorsDragTipsView());
      this.Kio().Add(new AnchorsEnableTipsView());
      this.Kio().Add(new AnchorsTipsFinishView());

      this.oiN();
      Closing += OnClosing;
    }

    /// <summary>
    /// Closing while zi0() is false turns the tips off for later ShowIfEnabled calls.
    /// </summary>
    void OnClosing(object sender,CancelEventArgs args) {
      if (!this.zi0()) {
        Settings.mqb().Features.Anchor.ShowAnchorsTips=false;
      }
    }

    /// <summary>
    /// For example, right = minimize and middle = close shows the pages. Right = minimize alone
    /// does not.
    /// </summary>
    private static bool ShouldShowShortcutTips() {
      return ((Settings.mqb().Features.Anchor.RightClickOperation == Settings.plA.Qlz.ClickOperationType.MinimizeWindow || Settings.mqb().Features.Anchor.MiddleClickOperation == Settings.plA.Qlz.ClickOperationType.MinimizeWindow) &&
              (Settings.mqb().Features.Anchor.RightClickOperation == Settings.plA.Qlz.ClickOperationType.CloseWindow  || Settings.mqb().Features.Anchor.MiddleClickOperation == Settings.plA.Qlz.ClickOperationType.CloseWindow));
    }

    public static void ShowIfEnabled() {
      if (! Settings.mqb().Features.Anchor.ShowAnchorsTips)
        return;
      ShowGuide();
    }

    /// <summary>
    /// While a guide is open, repeated calls do nothing. Clearing instance on Closing lets a later
    /// call open a new one.
    /// </summary>
    public static void ShowGuide() {
      if (instance != null)
        return;
      instance=new AnchorsTipsGuide();
      instance.Closing += (sender,args) => instance = null;
      instance.Show();
    }
  }
}
