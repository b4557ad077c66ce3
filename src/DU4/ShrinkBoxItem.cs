using L4O7;
using bHG;
using Qs9;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HHo;
using osv;
using tuC;
using U8r;
using yLj;
using J4Oa;
using x4Aw;
using w4xR;
using toh;
using OBS;
using S3;
using n4W3;
using L47R;
using y4eq;
using static B4WF.a4WH;

namespace DU4
{
    /// <summary>
    ///     Interaction logic for ShrinkBoxItem.xaml
    /// </summary>
    public partial class ShrinkBoxItem : Window, B4Op, NH0
    {
        private static readonly R4AV Log = new R4AV("G8C84");
        private volatile int mappedX;
        private volatile int mappedY;
        private IntPtr thumbHandle = IntPtr.Zero;
        private readonly Stopwatch clickStopwatch = new Stopwatch();
        private double widthPerHeight = 1D;
        private double heightPerWidth = 1D;
        private K4SQ lastWindowPos;
        private long sizingEdge;
        private int hitTestResult = 1;
        private int initialWidth;
        private ULh shrinkMenu;
        private Stopwatch cursorSyncStopwatch = new System.Diagnostics.Stopwatch();
        private IntPtr titleBarHwnd = IntPtr.Zero;
        private int titleBarWidth;
        private c4pO currentRect;
        private bool isMovingOrSizing;
        private bool isDragging;
        private readonly N45T currentMonitorInfo = new N45T();
        private vs1 elementsMapper;
        private bool moveModeInitialized;
        private bool passThroughClick;
        private readonly DispatcherTimer titleBarTimer = new System.Windows.Threading.DispatcherTimer();
        private bool isOverTitleBar;
        private readonly CsC shrinkData;
        private bool hasMonitorInfo;
        private IntPtr hwnd = IntPtr.Zero;
        private int lastLeft;
        private int lastTop;
        private int currentWidth;
        private int currentHeight;
        private IntPtr currentMonitorHandle;
        private List<l4OW> directionPriorities;
        private bool isMouseOver = false;
        public int DwmCropLeftOffsetFix => ShrinkData().x9w();
        public int DwmCropTopOffsetFix => ShrinkData().o9j();

        /// <summary>
        /// If true, mouse input moves the shrink box instead of being forwarded to the window.
        /// </summary>
        /// <returns></returns>
        private bool IsMoveMode() =>
            // Affects the logic of preview window and also mouse. Must be accurate flag.
            !passThroughClick && (!ShrinkData().r9s() || !ShrinkData().I9u() || isOverTitleBar || ShrinkData().A6L() && !(Cursor == Cursors.IBeam));

        public CsC ShrinkData() => shrinkData;

        public bool HasMonitorInfo() => hasMonitorInfo;

        private void SetHasMonitorInfo(bool value) => hasMonitorInfo = value;

        public c4pO CurrentRect() => currentRect;

        public IntPtr GetHwnd() => hwnd;

        private void SetHwnd(IntPtr value) => hwnd = value;
        public Window PreviewItemWpfWindow => this;
        public IntPtr PreviewItemHwnd => GetHwnd();
        public Bu8 WindowItem => ShrinkData().R9R();

        public int LastLeft() => lastLeft;

        private void SetLastLeft(int value) => lastLeft = value;

        public int LastTop() => lastTop;

        private void SetLastTop(int value) => lastTop = value;

        public int CurrentWidth() => currentWidth;

        private void SetCurrentWidth(int value) => currentWidth = value;

        public int CurrentHeight() => currentHeight;

        private void SetCurrentHeight(int value) => currentHeight = value;
        public int OriginalWindowXSize => ShrinkData().l9d();
        public int OriginalWindowYSize => ShrinkData().m9v();
        public bool PreviewWithBigOffset => ShrinkData().I9u();
        public bool ShowMousePreview => ShrinkData().I9u() && ShrinkData().r9s() && ShrinkData().P6P();
        public bool ShowCropPreview => ShrinkData().y6S();
        public int CropLeft => ShrinkData().x6Y();
        public int CropTop => ShrinkData().B6Z();
        public int CropRight => ShrinkData().b6c();
        public int CropBottom => ShrinkData().E6R();
        public bool TrackWithMouse => !ShowMousePreview;
        public IntPtr CurrentMonitorHandle { get => currentMonitorHandle; private set => currentMonitorHandle = value; }
        public N45T CurrentMonitorInfoEx => currentMonitorInfo;
        public IntPtr TargetMonitorHandle => ShrinkData().R9R().bkq();
        public N45T TargetMonitorInfoEx => ShrinkData().R9R().fkY().Info;
        public Oow PreferredLocation => Oow.None;
        public List<l4OW> DirectionPriorities { get => directionPriorities; private set => directionPriorities = value; }
        public bool MinMoveMode => false;
        public int Priority => 1;

        /// <summary>
        /// True while the mouse is over the shrink box.
        /// </summary>
        public bool IsMouseOverBox() => isMouseOver;

        private void SetMouseOver(bool value) => isMouseOver = value;

        private IntPtr WndProc(IntPtr windowHandle, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 3:

                    // isDragging makes CheckTitleBar do nothing until 0x47 clears it.
                    isDragging = true;
                    if (!ShrinkData().R66()) titleBarTimer.Stop();
                    if (TitleBarPopup.IsOpen && titleBarHwnd != IntPtr.Zero) K47g.d47m(titleBarHwnd, GetHwnd());
                    ShrinkData().B1n();
                    break;
                case 0x1c:
                    if (ShrinkData().r9s() && ShrinkData().I9u()) ShrinkData().o1o(false);
                    if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(true);
                    ShrinkData().asQ();
                    break;
                case 6:
                    // A zero wParam is the deactivate case. Any other value refreshes the cached
                    // rect and size.
                    if (wParam.ToInt64() == 0)
                    {
                        // Window loses its focus
                        if (!ShrinkData().R66() && TitleBarPopup.IsOpen)
                        {
                            // Switching to another window hide this
                            var topWin = d4ee.O4lA.Nvu();
                            // The title bar popup has its own window, so activating it deactivates
                            // the box. The bar is kept open when focus moves to either of the two.
                            if (topWin != GetHwnd() && topWin != titleBarHwnd) HideTitleBar();
                        }
                    }
                    else
                    {
                        UpdateCurrentRectAndMonitor();
                        SetCurrentWidth(currentRect.Right - currentRect.Left);
                        SetCurrentHeight(currentRect.Bottom - currentRect.Top);
                    }
                    break;
                case 532:
                    if (ShrinkData().Y6p()) return IntPtr.Zero;
                    isDragging = true;
                    if (!isMovingOrSizing)
                    {
                        isMovingOrSizing = true;
                        if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(false);
                    }
                    ShrinkData().B1n();
                    // When O9b() is false, the edge is not recorded, so the 70 handler below never
                    // corrects the ratio.
                    if (!ShrinkData().O9b()) return IntPtr.Zero;
                    sizingEdge = wParam.ToInt64();
                    break;
                case 70:
                    // sizingEdge is 0 unless a 532 sizing drag is in progress, and the next 0x20
                    // resets it. Moves and programmatic resizes therefore pass through without
                    // ratio correction.
                    if (!ShrinkData().O9b() || sizingEdge == 0)
                    {
                        return IntPtr.Zero;
                    }

                    var wp = (K4SQ)Marshal.PtrToStructure(lParam, typeof(K4SQ));

                    // Sometimes same valus come thrice.
                    if (wp.J4Sk == lastWindowPos.J4Sk && wp.k4Sz == lastWindowPos.k4Sz)
                    {
                        return IntPtr.Zero;
                    }

                    switch (sizingEdge)
                    {
                        case 1: // WMSZ_LEFT
                        case 2: // WMSZ_RIGHT
                        case 7: // WMSZ_BOTTOMLEFT
                        case 8: // WMSZ_BOTTOMRIGHT
                            // Left, right and bottom-corner drags take the width as given and
                            // derive the height from it. For a 320x180 box (heightPerWidth
                            // 0.5625), dragging to width 400 gives height 225.
                            wp.k4Sz = (int)(wp.J4Sk * heightPerWidth);
                            break;
                        case 3: // WMSZ_TOP
                        case 5: // WMSZ_TOPRIGHT
                        case 6: // WMSZ_BOTTOM
                            // Top, top-right and bottom drags take the height and derive the
                            // width. At 320x180 (widthPerHeight 1.777...), height 225 gives width
                            // 400.
                            wp.J4Sk = (int)(wp.k4Sz * widthPerHeight);
                            break;
                        case 4: // WMSZ_TOPLEFT
                            wp.J4Sk = (int)(wp.k4Sz * widthPerHeight);
                            // Below the minimum, both sides snap to MinWidth and MinHeight as they
                            // are, not to the ratio.
                            if (wp.J4Sk < MinWidth) { wp.J4Sk = (int)MinWidth; wp.k4Sz = (int)MinHeight; }
                            // The x position is moved so the right edge stays put. With Left 100,
                            // Width 300 and a new width of 240, x becomes 160.
                            wp.H4Sh = (int)(W4WA.p4Wp(Left) + W4WA.p4Wp(Width) - wp.J4Sk);
                            break;
                    }

                    lastWindowPos = wp;

                    SetCurrentWidth(wp.J4Sk);
                    SetCurrentHeight(wp.k4Sz);

                    UpdateCurrentRectAndMonitor();

                    Marshal.StructureToPtr(wp, lParam, true);
                    break;
                case 0x47:
                    isDragging = false;
                    if (ShrinkData().k6s() && !ShrinkData().R66() && !TitleBarPopup.IsOpen)
                    {
                        // After a move or resize ends, the title bar check restarts if the pointer
                        // is still over the box or the bar.
                        if (isOverTitleBar || IsMouseOverBox()) titleBarTimer.Start();
                    }
                    break;
                case 0x20:
                    if (ShrinkData().Y6p()) return IntPtr.Zero;
                    if (isMovingOrSizing)
                    {
                        isMovingOrSizing = false;
                        if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(true);
                    }
                    sizingEdge = 0;
                    hitTestResult = i4Wd(lParam); break;
                default:
                    var bpp = true;
                    switch (msg)
                    {
                        case 0x201:
                            if (ShrinkData().Y6p()) return IntPtr.Zero;
                            if (OHD.MHJ().IsVisible) OHD.MHJ().OH6();
                            if (IsMoveMode())
                            {
                                BeginClick();
                                bpp = false;
                            }
                            else if (ShrinkData().r9s() && ShrinkData().I9u() && ShrinkData().A6L()) passThroughClick = true;
                            break;
                        case 0x202:
                            isDragging = false;
                            if (ShrinkData().Y6p()) return IntPtr.Zero;
                            if (IsMoveMode())
                            {
                                // This restores the resizing that BeginClick turned off for the
                                // press.
                                ResizeMode = ResizeMode.CanResize;

                                // Not moved since mouse down
                                if (LastLeft() == (int)Left && LastTop() == (int)Top)
                                {
                                    // In forwarding mode, an unmoved click is replayed to the
                                    // target as a full click. The button-up is turned into a
                                    // button-down here, and the matching 0x202 is sent after
                                    // forwarding below.
                                    if (ShrinkData().r9s() && ShrinkData().I9u()) msg = 0x201;
                                    else if (!isOverTitleBar && clickStopwatch.Elapsed.TotalMilliseconds <= 500D)
                                    {
                                        // Quick click
                                        if (ShrinkData().u9G()) WindowItem.gQ8(null, true, true);
                                        else WindowItem.lQa();
                                    }
                                }
                                else
                                {
                                    SetLastLeft((int)Left); SetLastTop((int)Top);
                                }
                            }
                            else if (passThroughClick)
                            {
                                passThroughClick = false;
                            }
                            if (ShrinkData().r9s() && ShrinkData().u9G() && ShrinkData().I9u()) q4av(WindowItem.XVV());
                            break;
                        case 0x200:
                            if (ShrinkData().Y6p()) return IntPtr.Zero;
                            if (ShrinkData().z6F()) ShrinkData().i1d();
                            SetMouseOver(true);
                            if (ShrinkData().r9s() && ShrinkData().I9u()) ShrinkData().o1o(false);
                            if (IsMoveMode() && wParam.ToInt64() == 1L)
                            {
                                if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(false);
                                bpp = false;
                                try
                                {
                                    Activate();
                                    DragMove();
                                }
                                catch (InvalidOperationException)
                                {
                                    // Occurs when u click on this window but the mouse clicking source is another window.
                                }
                                // The flag is cleared again by the next 0x20 message. Until then,
                                // CheckTitleBar does nothing.
                                isMovingOrSizing = true;
                                UpdateCurrentRectAndMonitor();
                                ShrinkData().B1n();
                                if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(true);
                            }
                            break;
                        case 0x2a3:
                            if (ShrinkData().Y6p()) return IntPtr.Zero;
                            if (ShrinkData().o6b() && ShrinkData().TM4 != null) ShrinkData().TM4.e4Zw(true);
                            if (ShrinkData().z6F()) ShrinkData().Q18();
                            SetMouseOver(false);
                            if (ShrinkData().r9s())
                            {
                                if (ShrinkData().I9u()) ShrinkData().o1o(true);
                                ShrinkData().r9K();
                            }
                            break;
                    }
                    // Forward mouse and key messages to the target window.
                    if (bpp && ShrinkData().r9s() && ShrinkData().I9u() && !ShrinkData().Y6p() && hitTestResult == 1 && !R8B.TC2().Qnh())
                    {
                        switch (msg)
                        {
                            case 0x84: // WM_NCHITTEST
                            case 0xA0: // WM_NCMOUSEMOVE
                            case 0xA1: // WM_NCLBUTTONDOWN
                            case 0xA2: // WM_NCLBUTTONUP
                            case 0xA3: // WM_NCLBUTTONDBLCLK
                            case 0xA4: // WM_NCRBUTTONDOWN
                            case 0xA5: // WM_NCRBUTTONUP
                            case 0xA6: // WM_NCRBUTTONDBLCLK
                            case 0xA7: // WM_NCMBUTTONDOWN
                            case 0xA8: // WM_NCMBUTTONUP
                            case 0xA9: // WM_NCMBUTTONDBLCLK
                            case 0xAC: // WM_NCXBUTTONDOWN
                            case 0xAD: // WM_NCXBUTTONUP
                            case 0x200: // WM_MOUSEMOVE
                            case 0x201: // WM_LBUTTONDOWN
                            case 0x202: // WM_LBUTTONUP
                            case 0x203: // WM_LBUTTONDBLCLK
                            case 0x204: // WM_RBUTTONDOWN
                            case 0x205: // WM_RBUTTONUP
                            case 0x206: // WM_RBUTTONDBLCLK
                            case 0x207: // WM_MBUTTONDOWN
                            case 0x208: // WM_MBUTTONUP
                            case 0x209: // WM_MBUTTONDBLCLK
                            case 0x20A: // WM_MOUSEWHEEL
                            case 0x20B: // WM_XBUTTONDOWN
                            case 0x20C: // WM_XBUTTONUP
                            case 0x20D: // WM_XBUTTONDBLCLK
                            case 0x20E: // WM_MOUSEHWHEEL
                            case 0x2A1: // WM_MOUSEHOVER
                                Y45p clientPoint;
                                h4aA(out clientPoint);
                                x4aD(GetHwnd(), ref clientPoint);

                                // The pointer is mapped as a fraction of the box. At x 80 in a
                                // 160-wide box the ratio is 0.5, which lands at x 600 on a
                                // 1200-wide target.
                                double xRatio = clientPoint.C457 / W4WA.p4Wp(ActualWidth);
                                double yRatio = clientPoint.M45P / W4WA.a4Wx(ActualHeight);
                                c4pO rpos;

                                rpos = default;
                                y4aY(ShrinkData().R9R().XVV(), ref rpos);
                                int xoff = 0, yoff = 0;

                                if (ShrinkData().K6N())
                                {
                                    // Calc with crop region
                                    clientPoint.C457 = (int)(((ShrinkData().b6c() - ShrinkData().x6Y()) * ShrinkData().R9R().pk5()) * xRatio);
                                    clientPoint.M45P = (int)(((ShrinkData().E6R() - ShrinkData().B6Z()) * ShrinkData().R9R().pk5()) * yRatio);
                                    clientPoint.C457 += (int)(ShrinkData().x6Y() * ShrinkData().R9R().pk5());
                                    clientPoint.M45P += (int)(ShrinkData().B6Z() * ShrinkData().R9R().pk5());
                                }
                                else
                                {
                                    clientPoint.C457 = (int)((rpos.Right - rpos.Left) * xRatio);
                                    clientPoint.M45P = (int)((rpos.Bottom - rpos.Top) * yRatio);
                                }

                                if (OHD.MHJ().rHI())
                                {
                                    if (ShrinkData().K6N())
                                    {
                                        // Apply crop resolution to clickthrough window to correct the position.
                                        OHD.MHJ().EHy().gHZ(OHD.MHJ().Width * ((double)clientPoint.C457 / (rpos.Right - rpos.Left)));
                                        OHD.MHJ().EHy().XHg(OHD.MHJ().Height * ((double)clientPoint.M45P / (rpos.Bottom - rpos.Top)));
                                    }
                                    else
                                    {
                                        OHD.MHJ().EHy().gHZ(OHD.MHJ().Width * xRatio);
                                        OHD.MHJ().EHy().XHg(OHD.MHJ().Height * yRatio);
                                    }
                                }

                                var prpos = new Y45p(clientPoint.C457, clientPoint.M45P);
                                V4ao(ShrinkData().R9R().XVV(), ref prpos);
                                // These hold the latest mapped screen point. ApplyCursorUpdate and
                                // ApplyCursorSync read them when they run, not when they were
                                // queued.
                                mappedX = prpos.C457; mappedY = prpos.M45P;
                                if (ShrinkData().r9s() && ShrinkData().I9u())
                                {
                                    if (msg == 0x20A /* WM_MOUSEWHEEL */)
                                    {
                                        // Wheel input does not touch the cursor directly. The
                                        // update is queued and runs later with the last mapped
                                        // point.
                                        elementsMapper?.bs6(QueueCursorUpdate, true);
                                    }
                                    else
                                    {
                                        UpdateCursor(prpos.C457, prpos.M45P);

                                        // Only sync Wpf window's cursor each 500ms
                                        if (cursorSyncStopwatch != null && (!cursorSyncStopwatch.IsRunning || cursorSyncStopwatch.Elapsed.TotalMilliseconds >= 500))
                                        {
                                            elementsMapper?.bs6(QueueCursorSync, false);
                                            cursorSyncStopwatch.Restart();
                                        }
                                    }
                                }

                                var tg = ShrinkData().R9R().XVV();

                                // Temporarily allow click-through when clicked
                                var bll = false;
                                if (!ShrinkData().u9G())
                                {
                                    switch (msg)
                                    {
                                        case 0x201: // WM_LBUTTONDOWN
                                        case 0x202: // WM_LBUTTONUP
                                        case 0x20A: // WM_MOUSEWHEEL

                                            // Toggle transparency to support click-through here
                                            bll = true;
                                            break;
                                    }
                                }

                                var pdir = new Dictionary<IntPtr, uint>();
                                try
                                {
                                    IntPtr hit;
                                    if (bll)
                                    {
                                        // This loop ends when nothing is at the point, when the
                                        // root from Y4aS(..., 2u) is the target itself, or when a
                                        // window repeats. The repeat check stops an endless loop
                                        // if a changed window still answers the lookup.
                                        while (true)
                                        {
                                            IntPtr atPoint = P4aa(prpos);
                                            if (atPoint == IntPtr.Zero)
                                            {
                                                break;
                                            }

                                            IntPtr hkpd = Y4aS(atPoint, 2u);
                                            if (hkpd == WindowItem.XVV() || pdir.ContainsKey(hkpd))
                                            {
                                                break;
                                            }

                                            var bpo = G4ax(hkpd, -20);
                                            pdir.Add(hkpd, bpo);
                                            // Each window covering the target at the point gets
                                            // 0x20 and 0x00080000 added to the value read with
                                            // -20, so the next lookup at the same point falls
                                            // through to the window below. The original values are
                                            // kept in pdir and written back in the finally block.
                                            Y4ay(hkpd, -20, (IntPtr)(long)(bpo | 0x20 | 0x00080000));
                                        }

                                        hit = P4aa(prpos);
                                    }
                                    else if (ShrinkData().u9G())
                                    {
                                        hit = P4aa(prpos);
                                    }
                                    else
                                    {
                                        hit = K4Sy(tg, clientPoint, 0x00000007);
                                    }

                                    // If the point hits a smaller window whose Y4Aa(…, 2u) result
                                    // is the target, messages go to that window instead, using
                                    // coordinates relative to it.
                                    if (hit != IntPtr.Zero && hit != tg && Y4aS(hit, 2u) == tg)
                                    {
                                        c4pO srpos;

                                        srpos = default;
                                        y4aY(hit, ref srpos);

                                        if (rpos.Left < srpos.Left || rpos.Right > srpos.Right || rpos.Top < srpos.Top || rpos.Bottom > srpos.Bottom)
                                        {
                                            c4pO rmr = default;
                                            if (j4a2(ShrinkData().R9R().XVV(), ref rmr))
                                            {
                                                var bvw = rmr.Right - rmr.Left;
                                                var mdv = rmr.Bottom - rmr.Top;

                                                var vpx = rpos.Right - rpos.Left;
                                                var avg = rpos.Bottom - rpos.Top;

                                                // The horizontal size difference is halved, keeping
                                                // the larger half (15 becomes 8). The vertical
                                                // difference is taken whole. Both are subtracted
                                                // from the client point before sending.
                                                xoff = vpx - bvw;
                                                xoff -= xoff / 2;
                                                yoff = avg - mdv;
                                            }

                                            tg = hit;
                                        }
                                    }

                                    // A wheel message keeps screen coordinates in lParam, while
                                    // the other mouse messages carry coordinates relative to tg.
                                    if (msg != 0x20A)
                                    {
                                        clientPoint.C457 = prpos.C457; clientPoint.M45P = prpos.M45P;
                                        x4aD(tg, ref clientPoint);

                                        clientPoint.C457 -= xoff;
                                        clientPoint.M45P -= yoff;

                                        lParam = z4Wf(clientPoint.C457, clientPoint.M45P);
                                    }
                                    else
                                    {
                                        lParam = z4Wf(prpos.C457, prpos.M45P);
                                    }

                                    if (tg != Y4SY()) l4ST(tg);

                                    // Forward WM_XXX messages to hooked window
                                    if (bll)
                                    {
                                        var ppdt = IntPtr.Zero;
                                        if (msg == 0x201 /* WM_LBUTTONDOWN */)
                                        {
                                            ppdt = k4aX(WindowItem.XVV(), 2u);
                                        }

                                        K4aB(tg, msg, wParam, lParam);

                                        if (ppdt != IntPtr.Zero)
                                        {
                                            K47g.d47m(WindowItem.XVV(), ppdt);
                                        }
                                    }
                                    else
                                    {
                                        f4aV(tg, msg, wParam, lParam);
                                    }
                                }
                                finally
                                {
                                    // The styles are restored even if forwarding throws. The
                                    // forwarded message therefore has to be delivered inside the
                                    // try, while the covering windows still let the point through.
                                    if (bll)
                                    {
                                        foreach (var revert in pdir)
                                        {
                                            Y4ay(revert.Key, -20, (IntPtr)(long)revert.Value);
                                        }
                                    }
                                }

                                // This completes the click started above. The target receives a
                                // button-up right after the replayed button-down.
                                if (IsMoveMode() && msg == 0x201)
                                {
                                    f4aV(tg, 0x202, wParam, lParam);
                                }
                                break;
                            case 0x100: // WM_KEYDOWN
                            case 0x101: // WM_KEYUP
                                f4aV(ShrinkData().R9R().XVV(), msg, wParam, lParam);
                                break;
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        private void BeginClick()
        {
            // This will interfere with down-drag window movement.
            ResizeMode = ResizeMode.NoResize;
            SetLastLeft((int)Left); SetLastTop((int)Top);
            clickStopwatch.Restart();
        }

        public ShrinkBoxItem(CsC data)
        {
            S3.YA.R42(false);

            InitializeComponent();
            // If either default side exceeds ShrinkDefaultSize, the box becomes a square of that
            // size.
            if (BriroTix.Settings.mqb().Features.Shrink.ShrinkDefaultSize < Width ||
                BriroTix.Settings.mqb().Features.Shrink.ShrinkDefaultSize < Height)
            {
                Width = Height = BriroTix.Settings.mqb().Features.Shrink.ShrinkDefaultSize;
            }
            shrinkData = data;
            var ico = ShrinkData().R9R().WindowIcon;
            if (ico != null)
            {
                WindowIcon.Visibility = Visibility.Visible;
                WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(
                    ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            titleBarTimer.Tick += TitleBarTimerTick;
            // At 500 ms, the title bar shows or hides this long after the pointer enters or
            // leaves.
            titleBarTimer.Interval = TimeSpan.FromMilliseconds(500);
        }

        private void ShrinkLoaded(object sender, RoutedEventArgs e)
        {
            if (!Topmost) Activate();
        }

        /// <summary>
        /// Sets an HWND to the shrink box property.
        /// </summary>
        private void UpdateShrinkProp()
        {
            y4Se(GetHwnd(), "PROP_BRIROTIX_PARENT_WIN_HWND", WindowItem.XVV());
        }

        public static IntPtr GetShrink(IntPtr handle)
        {
            return g4Sq(handle, "PROP_BRIROTIX_PARENT_WIN_HWND");
        }

        public void TrackMouse()
        {
            if (!ShrinkData().R66()) return;
            ShowTitleBarIfCursorOverIt();
        }

        public void MouseMoveNoBtn()
        {
            HideTitleBar();
        }

        public void MouseOverByWt()
        {
            if (!ShrinkData().k6s()) return;
            ShowTitleBarIfCursorOverIt();
        }

        public void MouseLeaveByWt()
        {
            HideTitleBar();
        }

        private void DeferTitlebarWidth()
        {
            // No need to defer if its already set
            if (!double.IsNaN(TitleBarPopup.Width)) return;

            // Measuring is deferred to ApplicationIdle so the popup has finished layout. It runs
            // only while the width is automatic (NaN).
            OBS.cBa.xBP(MeasureTitleBarWidth, "65341", false, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Shows the titlebar over the shrink box.
        /// </summary>
        private void ShowTitleBarIfCursorOverIt()
        {
            if (titleBarTimer.IsEnabled) titleBarTimer.Stop();

            // The title bar does not open while a submenu of the context menu is open.
            if (shrinkMenu?.ShrinkContextMenu.IsSubmenuOpen == true) return;

            // Disable others' hover. To improve toggle button clicking.
            E4xg.J4xn(false);

            // Refresh
            var winText = ShrinkData().R9R().juV();

            TitleBarPopup.IsOpen = true;
            WindowName.Text = winText;
            WindowName.ToolTip = winText;

            // The popup's window exists only after IsOpen is set. Reading the handle before
            // opening gives zero.
            titleBarHwnd = (PresentationSource.FromVisual(TitleBarPopup.Child) as HwndSource)?.Handle ?? IntPtr.Zero;

            if (titleBarHwnd == IntPtr.Zero) return;

            K47g.d47m(titleBarHwnd, GetHwnd());

            DeferTitlebarWidth();
        }

        private void HideTitleBar()
        {
            TitleBarPopup.IsOpen = false;
            titleBarTimer.Stop();
        }

        /// <summary>
        /// Shows or hides the titlebar. Called on timer tick.
        /// </summary>
        private void CheckTitleBar()
        {
            if (isDragging || isMovingOrSizing) return;

            if (d4ee.O4lA.lvw() == GetHwnd())
            {
                if (!TitleBarPopup.IsOpen) ShowTitleBarIfCursorOverIt();
            }
            else
            {
                HideTitleBar();
            }
        }

        /// <summary>
        /// Update cursor from the element under the point.
        /// </summary>
        private void UpdateCursor(int x, int y)
        {
            if (elementsMapper != null)
            {
                try
                {
                    var point = elementsMapper.UsM(x, y);
                    if (point != null)
                    {
                        Cursor = point.Esc();
                    }
                    else
                    {
                        Cursor = Cursors.Arrow;
                    }
                }
                catch (Exception e)
                {
                    Log.f43Y($"Failure in elementsMapper.GetPIPElementFromPoint(point.X, point.Y). Error: {e.Message}");
                }
            }

            // Applies to main-window preview immediately.
            if (OHD.MHJ().rHI())
            {
                OHD.MHJ().EHy().kHe(Cursor);
            }

        }

        private void ResetCursor()
        {
            Cursor = Cursors.Arrow;
            cursorSyncStopwatch?.Stop();
            cursorSyncStopwatch = null;
        }

        private void EnableDynamicCursor()
        {
            if (elementsMapper == null) elementsMapper = ShrinkData().n14();
            Cursor = Cursors.Arrow;
        }

        public void MouseCheck()
        {
            if (ShrinkData().I9u())
            {
                try
                {
                    EnableDynamicCursor();
                }
                catch (Exception e)
                {
                    Log.r43X($"Failed to enable dynamic mouse cursor. Using static cursor instead. Error: {e.Message}", false);
                    YA.K45().vW0(Log.V43S(), null, null, null, false);
                    ResetCursor();
                }
            }
            else
            {
                ResetCursor();
            }
        }

        public void MouseEnterByWt()
        {
            Cursor = Cursors.Hand;
        }

        public void RectChanged(c4pO rect)
        {
            UpdateThumbnail(false, false);
        }

        public void Render()
        {
            ManageRenderTransform(Width, Height);
        }

        /// <summary>
        /// The ratios are inverses of each other. A zero side gives an infinite or NaN ratio.
        /// </summary>
        public void ManageRenderTransform(double x, double y)
        {
            widthPerHeight = x / y; heightPerWidth = y / x;
        }

        public bool RenderWindow(double left, double top, double width, double height, out string error)
        {
            Log.Info("Showing shrink box");

            if (GetHwnd() == IntPtr.Zero)
            {
                // The handle, property, hook and style are set only on the first call. Later calls
                // only place and size the box.
                SetHwnd(new WindowInteropHelper(this).EnsureHandle());
                if (YA.x4s()) UpdateShrinkProp();
                HwndSource.FromHwnd(GetHwnd())?.AddHook(WndProc);
                // Same as ToolWindow
                uint exStyle = K47g.e47a(GetHwnd());
                // These style bits make the box behave like a tool window, as the comment says.
                K47g.v47S(GetHwnd(), exStyle | (0x00000080 | 0x08000000));

                c4pO rpos = default;
                y4aY(GetHwnd(), ref rpos);
                initialWidth = rpos.Right - rpos.Left;
            }
            Width = width; Height = height; Left = left; Top = top;
            SetLastLeft((int)left); SetLastTop((int)top);
            SetCurrentWidth((int)width); SetCurrentHeight((int)height);
            // Render takes the ratio from the new Width and Height before the box is shown.
            Render();
            if (ShrinkData().g9L() && WindowItem.Uhk())
            {
                // enable topmost
                K47g.f47x(GetHwnd(), WindowItem.Fj4());
            }
            Show();
            // Showing must come first so the window rect can be read. On failure the box is hidden
            // again and false is returned.
            if (!UpdateCurrentRectAndMonitor())
            {
                HideShrinkBoxUnsafe();
                error = "UpdateCurrentRectAndMonitor() failed";
                return false;
            }

            // Load width and height actual applied size by its min size
            SetCurrentWidth(currentRect.Right - currentRect.Left);
            SetCurrentHeight(currentRect.Bottom - currentRect.Top);

            if (!RegisterThumbnail(out error))
            {
                HideShrinkBoxUnsafe();
                return false;
            }
            return true;
        }

        public void HideShrinkBoxUnsafe()
        {
            if(IsVisible)OHD.MHJ().sHM();
            Hide();
        }

        public new void Close()
        {
            if (thumbHandle != IntPtr.Zero)
            {
                // The thumbnail is released before the base close and set to zero. A later update
                // then returns early.
                p4aC(thumbHandle); thumbHandle = IntPtr.Zero;
            }
            if (GetHwnd() != IntPtr.Zero)
            {
                HwndSource.FromHwnd(GetHwnd())?.RemoveHook(WndProc);
            }
            OHD.MHJ().sHM();
            shrinkMenu?.Close();
            base.Close();
        }

        private bool RegisterThumbnail(out string error)
        {
            error = null;

            if (thumbHandle != IntPtr.Zero)
            {
                p4aC(thumbHandle); thumbHandle = IntPtr.Zero;
            }
            var hr = y4a8(GetHwnd(), ShrinkData().R9R().XVV(), out thumbHandle);
            if (hr != 0)
            {
                error = "DwmRegisterThumbnail failed with error " + hr; return false;
            }
            if (ShrinkData().K6N()) ShrinkData().R9R().aQc();
            if (!TryUpdateThumbnail(out var updateHr, false, false))
            {
                error = "DwmUpdateThumbnailProperties failed with error " + updateHr;
                return false;
            }
            return true;
        }

        /// <summary>
        /// <see cref="TryUpdateThumbnail(out int, bool, bool)"/>
        /// </summary>
        /// <param name="keepThumb"></param>
        /// <param name="forceNoCrop"></param>
        /// <returns></returns>
        public bool UpdateThumbnail(bool keepThumb = false, bool forceNoCrop = false)
            => TryUpdateThumbnail(out _, keepThumb, forceNoCrop);

        /// <summary>
        /// Updates the DWM thumbnail of the shrink box.
        /// </summary>
        /// <param name="errorCode">Notify error code to caller</param>
        /// <param name="keepThumb">Register the thumbnail again before updating</param>
        /// <param name="forceNoCrop">Do not follow crop state</param>
        /// <returns>Success flag</returns>
        public bool TryUpdateThumbnail(out int errorCode, bool keepThumb = false, bool forceNoCrop = false)
        {
            errorCode = 0;
            // With no thumbnail registered there is nothing to update, and the call counts as
            // success.
            if (thumbHandle == IntPtr.Zero)
            {
                return true;
            }

            if (keepThumb)
            {
                // The old thumbnail is released before registering again. If registering fails,
                // false is returned with the error code.
                p4aC(thumbHandle);
                var hr = y4a8(GetHwnd(), ShrinkData().R9R().XVV(), out thumbHandle);
                if (hr != 0)
                {
                    errorCode = hr;
                    Log.r43X($"DwmRegisterThumbnail failed with error {hr}", false);
                    return false;
                }
            }

            F4pK props;
            props = new F4pK
            {
                // RECTDESTINATION | OPACITY | VISIBLE | SOURCECLIENTAREAONLY
                x4pe = 29,
                g4pq = new c4pO(1, 1, (int)Math.Round(W4WA.p4Wp(Width - 1)), (int)Math.Round(W4WA.a4Wx(Height - 1))),
                K4pT = 255,
                p4pY = true,
                w4p2 = false
            };

            if (ShrinkData().K6N() && !forceNoCrop)
            {
                // RECTSOURCE
                props.x4pe |= 2;
                props.L4pl = new c4pO(ShrinkData().R9R().AkP() + ShrinkData().x6Y(),
                    ShrinkData().R9R().GkG() + ShrinkData().B6Z(),
                    ShrinkData().R9R().AkP() + ShrinkData().b6c(),
                    ShrinkData().R9R().GkG() + ShrinkData().E6R());
            }
            errorCode = h4ad(thumbHandle, ref props);

            return errorCode == 0;
        }

        public bool UpdateCurrentRectAndMonitor()
        {
            // HasMonitorInfo becomes true after any successful rect read, even if the monitor
            // query fails. The return value carries that result.
            if (!y4aY(GetHwnd(), ref currentRect)) return false;
            CurrentMonitorHandle = W4Wj(ref currentRect, p455.MONITOR_DEFAULTTONEAREST);
            var czy = CurrentMonitorHandle != IntPtr.Zero && d4Ww(CurrentMonitorHandle, currentMonitorInfo);
            SetHasMonitorInfo(true);
            return czy;
        }

        public void UpdateRect(double? width, double? height)
        {
            UpdateRect(Left, Top, width, height);
        }

        public void UpdateRect(double x, double y, double? width, double? height)
        {
            UpdateCurrentRectAndMonitor();
            int monitorLeft = 0, monitorTop = 0, monitorRight = 0, monitorBottom = 0, monitorWidth = 0, monitorHeight = 0;
            if (HasMonitorInfo())
            {
                monitorLeft = (int)W4WA.J4WS(currentMonitorInfo.U45O.Left); monitorTop = (int)W4WA.B4WP(currentMonitorInfo.U45O.Top);
                monitorRight = (int)W4WA.J4WS(currentMonitorInfo.U45O.Right); monitorBottom = (int)W4WA.B4WP(currentMonitorInfo.U45O.Bottom);
                monitorWidth = monitorRight - monitorLeft; monitorHeight = monitorBottom - monitorTop;
            }
            // An oversized height is scaled to the monitor height, with the width scaled to match.
            // For monitor height 1080 and height 1440, the scale is 0.75, so width 1920 becomes
            // 1440.
            if (HasMonitorInfo() && height > monitorHeight && height != null)
            {
                y = monitorTop;
                var scale = monitorHeight / (double)height.Value;
                if (!width.HasValue)
                {
                    width = Width;
                }
                width *= scale;
                height *= scale;
            }
            if (HasMonitorInfo() && width > monitorWidth && width != null)
            {
                x = monitorLeft;
                var scale = monitorWidth / (double)width.Value;
                width *= scale;
                if (!height.HasValue)
                {
                    height = Height;
                }
                height *= scale;
            }

            // Without monitor info, the bounds stay 0, so x and y are only kept from going
            // negative.
            if (x < monitorLeft) x = monitorLeft;
            if (y < monitorTop) y = monitorTop;
            if (HasMonitorInfo() && width.HasValue && x + (int)width.Value > monitorRight)
            {
                x = monitorRight - (int)width.Value;
            }
            if (HasMonitorInfo() && height.HasValue && y + (int)height.Value > monitorBottom)
            {
                y = monitorBottom - (int)height.Value;
            }

            Left = x; Top = y;

            if (width.HasValue && height.HasValue)
            {
                // Directly handle minimum size
                if (MinWidth > 0 && width.Value < MinWidth)
                {
                    var iv = MinWidth / (double)width.Value;
                    width *= iv; height *= iv;
                }
                if (MinHeight > 0 && height.Value < MinHeight)
                {
                    var iv = MinHeight / (double)height.Value;
                    width *= iv; height *= iv;
                }
            }

            // Update rect only specified
            if (width.HasValue) Width = width.Value;
            if (height.HasValue) Height = height.Value;

            ShrinkData().B1n();
        }

        private void ShrinkSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateThumbnail(false, false);
            ShrinkData().E1W();
            // With a crop active, aQc() is called again after every size change.
            if (ShrinkData().K6N()) WindowItem.aQc();
        }

        private void OverPreview(object sender, MouseEventArgs e)
        {
            ShrinkData().M1A();
            ShowHoverPreview();
            MoveWithMouse();
        }

        private void ShowHoverPreview()
        {
            if (shrinkMenu?.ShrinkContextMenu.IsSubmenuOpen == true) return;

            // Allow preview for alt-clickthrough even the hover preview settings are false
            if (!BriroTix.Settings.mqb().Features.Shrink.ShowPreviewOnMouseHover && !ShrinkData().P6P() || ShrinkData().Y6p()) return;
            if (K47g.l47w(WindowItem.XVV())) return;

            // Base preview scale and max size
            int msx, bl;
            // With mouse preview on, the preview size is at least 1024, and the size limit is at
            // least 340.
            if (ShrinkData().I9u() && ShrinkData().P6P())
            {
                bl = BriroTix.Settings.mqb().Features.Shrink.ShrinkHoverPreviewSize;
                if (bl < 1024) bl = 1024;
                msx = BriroTix.Settings.mqb().Features.Shrink.MaximumSizeForHoverPreview > 340 ? BriroTix.Settings.mqb().Features.Shrink.MaximumSizeForHoverPreview : 340;
            }
            else
            {
                msx = BriroTix.Settings.mqb().Features.Shrink.MaximumSizeForHoverPreview;
                bl = BriroTix.Settings.mqb().Features.Shrink.ShrinkHoverPreviewSize;
            }

            // Preview on cursor over
            if (Width <= msx || Height <= msx)
            {
                OHD.MHJ().PHs(this, bl);
            }
        }

        public void MoveWithMouse()
        {
            if (ShrinkData().k6s() || ShrinkData().Y6p())
            {
                if (!ShrinkData().R66())
                {
                    if (TitleBarPopup.IsOpen)
                    {
                        titleBarTimer.Stop();
                        return;
                    }
                    titleBarTimer.Start();
                }
            }
        }

        private void OutPreview(object sender, MouseEventArgs e)
        {
            if (BriroTix.Settings.mqb().Features.Shrink.ShowPreviewOnMouseHover && OHD.MHJ().rHI())
            {
                d4ee.O4lA.cvr();
                // The preview stays when the box itself is the window returned by Nvu().
                if (d4ee.O4lA.Nvu() != GetHwnd()) OHD.MHJ().sHM();
            }
            StartTitleBarTimer();
        }

        public void StartTitleBarTimer()
        {
            if (ShrinkData().k6s() || ShrinkData().Y6p())
            {
                if (!ShrinkData().R66()) titleBarTimer.Start();
            }
        }

        private void ReallyOpen()
        {
            if (shrinkMenu == null) shrinkMenu = new ULh(ShrinkData());

            if (OHD.MHJ().THF()) OHD.MHJ().sHM();
            shrinkMenu.MJX();
        }

        private void ShrinkMRight(object sender, MouseButtonEventArgs e)
        {
            // In forwarding mode the right click goes to the target through WndProc, so no menu
            // opens. The title bar always opens it.
            if (ShrinkData().r9s() && ShrinkData().I9u()) return;
            ReallyOpen();
            e.Handled = true;
        }

        private void TitleBarMRight(object sender, MouseButtonEventArgs e)
        {
            ReallyOpen();
            e.Handled = true;
        }

        private void ShrinkTAClick(object sender, MouseButtonEventArgs e)
        {
            ShrinkData().M1A();
        }

        private void TitleBarEnter(object sender, MouseEventArgs e)
        {
            isOverTitleBar = true;
            titleBarTimer.Stop();
        }

        private void TitleBarExit(object sender, MouseEventArgs e)
        {
            isOverTitleBar = false;
            if (ShrinkData().k6s() && !ShrinkData().R66()) titleBarTimer.Start();
        }

        /// <summary>
        /// Move window by dragging.
        /// </summary>
        private void TitleBarMouseLDown(object sender, MouseButtonEventArgs e)
        {
            // The start position has to be recorded before DragMove. The later 0x202 compares
            // against it to tell a click from a move.
            BeginClick();
            Activate();
            DragMove();
        }

        private void TitleBarClosed(object sender, EventArgs e)
        {
            isOverTitleBar = false;
        }

        private void RefreshTitleBarPos()
        {
            // Need to re-correct the titlebar's based on new arrange bounds every time.
            TitleBarPopup.VerticalOffset = 0.0001;
            TitleBarPopup.VerticalOffset = 0;
        }

        private void UpdateTitleBarWidth()
        {
            if (titleBarHwnd == IntPtr.Zero) return;

            c4pO trpos;
            trpos = default;
            y4aY(titleBarHwnd, ref trpos);
            y4aY(GetHwnd(), ref currentRect);
            int ela;
            ela = D4aO(GetHwnd());

            if (currentRect.Left >= CurrentMonitorInfoEx.U45O.Left && currentRect.Right >= CurrentMonitorInfoEx.U45O.Right
                && Y4Wh(new Y45p(trpos.Left, trpos.Top), p455.MONITOR_DEFAULTTONULL) == CurrentMonitorHandle
                && Y4Wh(new Y45p(currentRect.Left + titleBarWidth, currentRect.Top), p455.MONITOR_DEFAULTTONULL) != CurrentMonitorHandle)
            {
                // This reduces to the distance from the box's left edge to the monitor's right
                // edge. With right 1920 and left 1800 that is 120 px, and with ela 144 it scales
                // to 80.
                double wAZ = (titleBarWidth - (currentRect.Left + titleBarWidth - CurrentMonitorInfoEx.U45O.Right)) * (96D / ela);
                // If the result is not positive, the width keeps its previous value.
                if (wAZ > 0)
                {
                    TitleBarPopup.Width = wAZ;
                    return;
                }
            }
            else if (currentRect.Right <= CurrentMonitorInfoEx.U45O.Right
                && Y4Wh(new Y45p(currentRect.Right - titleBarWidth, currentRect.Top), p455.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
            {
                // This is the distance from the monitor's left edge to the box's right edge,
                // scaled by 96/ela.
                double wAZ = (currentRect.Right - CurrentMonitorInfoEx.U45O.Left) * (96D / ela);
                if (wAZ > 0)
                {
                    TitleBarPopup.Width = wAZ;
                    return;
                }
            }
            else
            {
                // NaN lets the popup size to its content. DeferTitlebarWidth measures it again
                // only in this state.
                TitleBarPopup.Width = double.NaN;
            }
        }

        private void ShrinkLocationChanged(object sender, EventArgs e)
        {
            if (!TitleBarPopup.IsOpen) return;
            RefreshTitleBarPos();
            UpdateTitleBarWidth();
        }

        public void EnsureInitMoveMode()
        {
            // Runs once. Later calls keep the existing priorities.
            if (moveModeInitialized) return;

            DirectionPriorities = new List<l4OW>() { l4OW.Right, l4OW.Left, l4OW.Bottom, l4OW.Top };

            moveModeInitialized = true;
        }

        public void UnInitAutoMove()
        {
        }

        /// <summary>
        /// Pull changes of target HWND when needed.
        /// </summary>
        public void TickUpdateUi()
        {
            if (TitleBarPopup.IsOpen)
            {
                var txt = WindowItem.juV();
                if (txt != WindowName.Text)
                {
                    WindowName.Text = txt;
                    DeferTitlebarWidth();
                }
            }
        }

        /// <summary>
        /// Updates the z-order of the shrink box.
        /// </summary>
        public void EnsureZOrder()
        {
            if (K47g.D4PS(GetHwnd()))
            {
                return;
            }
            if (d4ee.s4ed(GetHwnd()))
            {
                return;
            }
            // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
            z4aT(GetHwnd(), o4SC, 0, 0, 0, 0, 19);
        }

        private void QueueCursorUpdate()
        {
            // Queued through the dispatcher so that Cursor is set on the window's own thread.
            Dispatcher.BeginInvoke(new Action(ApplyCursorUpdate));
        }

        private void ApplyCursorUpdate()
        {
            if (ShrinkData().r9s() && ShrinkData().I9u())
            {
                UpdateCursor(mappedX, mappedY);
            }
        }

        private void QueueCursorSync()
        {
            Dispatcher.BeginInvoke(new Action(ApplyCursorSync));
        }

        private void ApplyCursorSync()
        {
            if (ShrinkData().r9s() && ShrinkData().I9u())
            {
                UpdateCursor(mappedX, mappedY);
            }
        }

        private void TitleBarTimerTick(object sender, EventArgs e)
        {
            CheckTitleBar();
            // The timer stops after each tick, so it fires once per Start.
            titleBarTimer.Stop();
        }

        private void MeasureTitleBarWidth()
        {
            if (titleBarHwnd == IntPtr.Zero)
            {
                return;
            }

            c4pO rpos = default;
            y4aY(titleBarHwnd, ref rpos);

            titleBarWidth = rpos.Right - rpos.Left;
        }
    }
}
