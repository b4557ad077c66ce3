using System.ComponentModel;
using Wizard;
using Unclassified.TxLib;
using BriroTix.UI.Controls.Wizards.AnchorsTipsWizard.Views;

namespace BriroTix.Guide.Steps {
  /// <summary>
  /// At most one guide is open at a time. The two shortcut pages appear only when both minimize and
  /// close are bound to a mouse button.
  /// </summary>
  public class AnchorsTipsGuide:WizardWindow {
    private static AnchorsTipsGuide instance;
    public AnchorsTipsGuide():base(Tx.T($"BriroTix Tips"),null) {
      this.Width = this.MinWidth = 830;
      this.Height = 770;

      if (ShouldShowShortcutTips()) {
        this.GetPages().Add(new AnchorsMinimizeShortcutTipView());
        this.GetPages().Add(new AnchorsCloseShortcutTipView());
      }

      this.GetPages().Add(new AnchorsDragTipsView());
      this.GetPages().Add(new AnchorsEnableTipsView());
      this.GetPages().Add(new AnchorsTipsFinishView());

      this.UpdateNavigationButtons();
      Closing += OnClosing;
    }

    /// <summary>
    /// Closing while GetFinished() is false turns the tips off for later ShowIfEnabled calls.
    /// </summary>
    void OnClosing(object sender,CancelEventArgs args) {
      if (!this.GetFinished()) {
        Settings.Instance.Features.Anchor.ShowAnchorsTips=false;
      }
    }

    /// <summary>
    /// For example, right = minimize and middle = close shows the pages. Right = minimize alone
    /// does not.
    /// </summary>
    private static bool ShouldShowShortcutTips() {
      return ((Settings.Instance.Features.Anchor.RightClickOperation == Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow || Settings.Instance.Features.Anchor.MiddleClickOperation == Settings.FeaturesType.AnchorType.ClickOperationType.MinimizeWindow) &&
              (Settings.Instance.Features.Anchor.RightClickOperation == Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow  || Settings.Instance.Features.Anchor.MiddleClickOperation == Settings.FeaturesType.AnchorType.ClickOperationType.CloseWindow));
    }

    public static void ShowIfEnabled() {
      if (! Settings.Instance.Features.Anchor.ShowAnchorsTips)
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
