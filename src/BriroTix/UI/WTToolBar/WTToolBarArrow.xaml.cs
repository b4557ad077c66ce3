using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using B4WF;
using d4sM;
using tuC;
using BriroTix.DataUnits;
using x4Aw;
using y4eq;
using static B4WF.a4WH;
using static S3.YA;
using PlacementOptionType = BriroTix.Settings.Xqz.klZ.PlacementOptionType;
using Window = System.Windows.Window;

namespace BriroTix.UI.WTToolBar {
  public partial class WTToolBarArrow : Window {
    // ---------------------------------------------------------------------

    internal static double GetHeightForThickness(int sizeInt) {
      // Height grows linearly from 12 at thickness 17. For example, thickness 27 gives 12 + 10 ×
      // 0.1104… ≈ 13.10, and thickness 7 gives about 10.90.
      int delta = sizeInt - 17;
      return 12 + delta * 0.1104294478527607;
    }

    /// <summary>
    /// The top margin is half the stroke, so 17 gives 8.5. WPF centers a stroke on its geometry, so
    /// half of the line falls above the path.
    /// </summary>
    internal static Thickness GetMarginForThickness(int sizeInt) {
      return new Thickness(0, sizeInt / 2d, 0, 0);
    }

    // ---------------------------------------------------------------------

    static readonly R4AV Logger = new R4AV("GCDEG");

    // ---------------------------------------------------------------------

    public Bu8 GetTargetWindow() => targetWindow;

    public void SetTargetWindow(Bu8 value) => targetWindow = value;

    public double GetArrowWidth() => arrowWidth;

    private void SetArrowWidth(double value) => arrowWidth = value;

    public double GetArrowHeight() => arrowHeight;

    private void SetArrowHeight(double value) => arrowHeight = value;

    public double GetArrowLeft() => arrowLeft;

    private void SetArrowLeft(double value) => arrowLeft = value;

    public double GetArrowTop() => arrowTop;

    private void SetArrowTop(double value) => arrowTop = value;

    public bool GetIsShown() => isShown;

    private void SetIsShown(bool value) => isShown = value;

    public nint GetHandle() => ThisWindowHandle;

    public bool GetIsDragging() => isDragging;

    private void SetIsDragging(bool value) => isDragging = value;

    private Bu8 targetWindow;
    private double arrowWidth;
    private double arrowHeight;
    private double arrowLeft;
    private double arrowTop;
    private bool isShown;
    private readonly nint ThisWindowHandle;
    private bool isDragging;
    private a4WH.Y45p dragOffset;

    public WTToolBarArrow() {
      this.InitializeComponent();

      ApplyColor();
      // Position ----

      SetArrowWidth(this.Width);
      SetArrowHeight(this.Height);

      // The design size was saved above, so the window can be shown at zero size to get its handle
      // without appearing at full size.
      this.Width = 0d;
      this.Height = 0d;
      Show();

      // The handle must exist before the hook and the native calls below use it.
      this.ThisWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
      L47R.K47g.x47H(GetHandle());

      // Windows Processes messages via Hooks. This captures the specifc message:
      HwndSource.FromHwnd(GetHandle())?.AddHook(new HwndSourceHook(WndProc));

      // Width comes back only after the window has been passed to W4a0 with 0, the same call
      // HideArrow makes. Height is left to ApplyThickness.
      W4a0(GetHandle(), 0);
      this.Width = GetArrowWidth();

      ApplyThickness();
    }

    /// <summary>
    /// When h49K() is false, this falls back to the built-in color and thickness 17, the same
    /// defaults ApplyColor and ApplyThickness use.
    /// </summary>
    public void ApplySettings() {
      if (v4G().h49K()) {
        SetColor(BriroTix.Settings.mqb().ToolBar.Arrow.Color);
        SetThickness(BriroTix.Settings.mqb().ToolBar.Arrow.Thickness);
      } else {
        SetColor(BriroTix.Settings.Xqz.klZ.MlO());
        SetThickness(17);
      }
    }

    public void ApplyThickness() {
      SetThickness(v4G().h49K() ? BriroTix.Settings.mqb().ToolBar.Arrow.Thickness : 17);
    }

    /// <summary>
    /// Stroke, height and margin are set before the native rect is read, so the stored size follows
    /// the new thickness. If the read fails, the old stored size is kept. Width counts both edges,
    /// so Left 100 and Right 139 give 40.
    /// </summary>
    public void SetThickness(int value) {
      ArrowIcon.StrokeThickness = value;
      Height = GetHeightForThickness(value);
      ArrowIcon.Margin = GetMarginForThickness(value);

      a4WH.c4pO rect = default;
      if (L47R.K47g.B47n(GetHandle(), ref rect)) {
        this.SetArrowWidth(rect.Right - rect.Left + 1);
        this.SetArrowHeight(rect.Bottom - rect.Top);
      }

      this.Height = 400;
      n4m()?.R4DC(new N4s6(37));
    }

    public void ApplyColor() {
      SetColor(v4G().h49K() ? BriroTix.Settings.mqb().ToolBar.Arrow.Color : BriroTix.Settings.Xqz.klZ.MlO());
    }
    
    public void SetColor(BriroTix.DataUnits.Color value) {
      ArrowIcon.Stroke = new SolidColorBrush(value.AsWindowsMediaColor());
      n4m()?.I4Di(new N4s6(36), false);
    }

    #region Dragging

    /// <summary>
    /// Only left button down (0x201), up (0x202) and mouse move (0x200) are acted on. The handled
    /// flag is never set, so every message still gets its normal processing.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
      switch (msg) {
        case 0x201:
          OnMouseDown();
          break;
        case 0x202:
          OnMouseUp();
          break;
        case 0x200:
          OnMouseMove();
          break;
      }

      return IntPtr.Zero;
    }

    public void ShowArrow() {
      W4a0(GetHandle(), 4);
      z4aT(GetHandle(), new IntPtr(-1), 0, 0, 0, 0, 19);
      SetIsShown(true);
    }

    public void HideArrow() {
      W4a0(GetHandle(), 0);
      SetIsShown(false);
    }

    /// <summary>
    /// Default placement centers the arrow at a saved ratio of the target width, or 0.5 when none
    /// is saved. For example, left 100, width 800, ratio 0.25 and arrow width 40 give 100 + 200 −
    /// 20 = 280. Left and Right placement use the window's own side offset, or else the global one.
    /// </summary>
    public void UpdatePosition() {
      try {
        if (GetTargetWindow() == null) return;
        SetArrowTop(GetTargetWindow().nwV() + 2);

        if (BriroTix.Settings.mqb().ToolBar.Arrow.Placement == PlacementOptionType.Default) {

          var ratio = GetTargetWindow().qwA() != null && GetTargetWindow().qwA().ToolBar.HaveArrowCenterRatio
            ? GetTargetWindow().qwA().ToolBar.ArrowCenterRatio
            : 0.5;

          SetArrowLeft(GetTargetWindow().GwN() + GetTargetWindow().ow7() * (ratio) - GetArrowWidth() / 2);
        } else {
          int offset = GetTargetWindow().qwA() != null && GetTargetWindow().qwA().ToolBar.HaveOffset
            ? GetTargetWindow().qwA().ToolBar.SideOffset
            : BriroTix.Settings.mqb().ToolBar.Arrow.SideOffset;

          if (BriroTix.Settings.mqb().ToolBar.Arrow.Placement == PlacementOptionType.Left) {
            SetArrowLeft(GetTargetWindow().GwN() + offset);
          } else {
            SetArrowLeft(GetTargetWindow().GwN() + GetTargetWindow().ow7() - GetArrowWidth() - offset);
          }
        }

        // The right-edge check runs last, so an arrow wider than the target ends flush with the
        // target's right edge.
        if (GetArrowLeft() < GetTargetWindow().GwN()) {
          SetArrowLeft(GetTargetWindow().GwN());
        }

        if (GetArrowLeft() + GetArrowWidth() > GetTargetWindow().GwN() + GetTargetWindow().ow7()) {
          SetArrowLeft(GetTargetWindow().GwN() + GetTargetWindow().ow7() - GetArrowWidth());
        }

        z4aT(GetHandle(), new IntPtr(-1), (int) GetArrowLeft(), (int) GetArrowTop(), 0, 0, 17);
      } catch (NullReferenceException) {
        return;
      }
    }

    private void OnMouseDown() {
      if (y4eq.d4ee.O4lA?.JB4() is null) {
        Logger.r43X("OnMouseDown: indowManager.Mouse?.Pos is null for unknown reason", false);
        return;
      }

      // dragOffset starts as the cursor position and is handed by ref to x4aD. Later moves
      // subtract its X from the cursor X.
      dragOffset.C457 = d4ee.O4lA.JB4().C457;
      dragOffset.M45P = d4ee.O4lA.JB4().M45P;
      // Drag begins.
      x4aD(GetHandle(), ref dragOffset);
      // Dragging is flagged only once the offset is ready, so OnMouseMove ignores any move before
      // this point.
      SetIsDragging(true);
    }

    /// <summary>
    /// This reverses the placement math in UpdatePosition and saves the result through PuB. In the
    /// example above, an arrow left at 280 gives (180 + 20) / 800 = 0.25.
    /// </summary>
    public void OnMouseUp() {
      if (GetTargetWindow() == null || !GetIsDragging()) return;
      try {
        if (BriroTix.Settings.mqb().ToolBar.Arrow.Placement == PlacementOptionType.Default) {
          GetTargetWindow().qwA().ToolBar.ArrowCenterRatio = ((d4ee.O4lA.JB4().C457 - GetTargetWindow().GwN() - dragOffset.C457) + GetArrowWidth() / 2) / GetTargetWindow().ow7();
          GetTargetWindow().qwA().ToolBar.HaveArrowCenterRatio = true;
        } else {
          if (BriroTix.Settings.mqb().ToolBar.Arrow.Placement == PlacementOptionType.Left) {
            GetTargetWindow().qwA().ToolBar.SideOffset = d4ee.O4lA.JB4().C457 - GetTargetWindow().GwN() - dragOffset.C457;
          } else {
            GetTargetWindow().qwA().ToolBar.SideOffset = GetTargetWindow().GwN() + GetTargetWindow().ow7() - (int) GetArrowWidth() - d4ee.O4lA.JB4().C457 + dragOffset.C457;
          }

          GetTargetWindow().qwA().ToolBar.HaveOffset = true;
        }

        GetTargetWindow().PuB();
      } catch (NullReferenceException exception) {
        Logger.f43Y($"OnMouseUp: NullReferenceException - null variables: ${GetTargetWindow() == null},{d4ee.O4lA == null},{BriroTix.Settings.mqb()?.ToolBar?.Arrow == null},{GetTargetWindow()?.qwA()?.ToolBar == null}, exception: ${exception}");
      } finally {
        // Drag Finish
        SetIsDragging(false);
      }
    }

    
    /// <summary>
    /// Only the horizontal position follows the cursor. Top keeps the value from the last
    /// UpdatePosition, and the same clamping to the target's span applies.
    /// </summary>
    public void OnMouseMove() {
      if (this.GetIsDragging() == false) return;

      if (GetTargetWindow() == null) return;
      if (y4eq.d4ee.O4lA?.JB4() is null) {
        Logger.r43X("OnMouseMove.Mouse?.Pos is null for unknown reason", false);
        return;
      }

      SetArrowLeft(d4ee.O4lA.JB4().C457 - dragOffset.C457);
      if (GetArrowLeft() < GetTargetWindow().GwN()) {
        SetArrowLeft(GetTargetWindow().GwN());
      }

      if (GetArrowLeft() + GetArrowWidth() > GetTargetWindow().GwN() + GetTargetWindow().ow7()) {
        SetArrowLeft(GetTargetWindow().GwN() + GetTargetWindow().ow7() - GetArrowWidth());
      }

      L47R.K47g.T479(GetHandle(), (int) GetArrowLeft(), (int) GetArrowTop());
    }

    #endregion
  }
}
