using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

using K = B4WF.a4WH;

namespace BriroTix.UI.Features.HoverPreview
{
    /// <summary>
    /// Represents a window that shows a visual overlay over
    /// a source window based on mouse interactivity.
    /// </summary>
    public partial class HoverCropRectPreviewWindow : Window
    {
        private readonly HHo.OHD relativeParentWindow;
        /// <summary>
        /// Only the parameterized constructor sets this and relativeParentWindow. UpdateLocation
        /// requires an instance built with a parent window.
        /// </summary>
        private readonly nint windowHandle;
        private double popupHorizontalOffset;
        private double popupVerticalOffset;
        /// <summary>
        /// Both regions belong to this window. They are replaced on each UpdateCropRect and
        /// released on Closing.
        /// </summary>
        private nint baseRegion = IntPtr.Zero;
        private nint holeRegion = IntPtr.Zero;

        /// <summary>
        /// Creates a new instance of the <see cref="HoverCropRectPreviewWindow"/> class.
        /// </summary>
        public HoverCropRectPreviewWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates a new instance of the <see cref="HoverCropRectPreviewWindow"/> class
        /// using the specified anchored relative parent window.
        /// </summary>
        /// <param name="relativeParentWindow">
        /// The parent window instance used for calculating relative locations.
        /// </param>
        public HoverCropRectPreviewWindow(HHo.OHD relativeParentWindow) : this()
        {
            // EnsureHandle creates the native window before it is shown, so windowHandle is valid
            // even while the window is still hidden.
            windowHandle = new WindowInteropHelper(this).EnsureHandle();
            this.relativeParentWindow = relativeParentWindow;
        }

        private void HoverCropRectPreviewWindow_Closing(object sender, CancelEventArgs e)
        {
            ResetStaticRegions();
        }

        /// <summary>
        /// Each field is zeroed after release so a later UpdateCropRect or Closing skips it instead
        /// of passing the same handle again.
        /// </summary>
        private void ResetStaticRegions()
        {
            if (baseRegion != IntPtr.Zero)
            {
                K.V4Ss(baseRegion);
                baseRegion = IntPtr.Zero;
            }

            if (holeRegion != IntPtr.Zero)
            {
                K.V4Ss(holeRegion);
                holeRegion = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets called to reposition and redraw the current window preview 
        /// based on the current cropping coordinates of the source window.
        /// </summary>
        /// <param name="cropLeft">The x coordinate at where the client area of the source window starts.</param>
        /// <param name="cropTop">The y coordinate at where the client area of the source window starts.</param>
        /// <param name="cropRight">The x coordinate at where the client area of the source window ends.</param>
        /// <param name="cropBottom">The y coordinate at where the client area of the source window ends.</param>
        public void UpdateCropRect(double cropLeft, double cropTop, double cropRight, double cropBottom)
        {
            // Set the full render region
            if (baseRegion != IntPtr.Zero)
            {
                K.V4Ss(baseRegion);
            }
            // Rebuilt on every call, so the region follows the window's current ActualWidth and
            // ActualHeight.
            baseRegion = K.s4Sf(0, 0, (int)n4W3.W4WA.p4Wp(ActualWidth), (int)n4W3.W4WA.a4Wx(ActualHeight));

            // Set the "hole" that will be the hover crop rect
            if (holeRegion != IntPtr.Zero)
            {
                K.V4Ss(holeRegion);
            }
            // The hole sits one pixel inside each crop edge. For example, crop 10,20 to 110,60
            // gives 11,21 to 109,59, with the right and bottom edges also capped by the converted
            // size minus 2.
            holeRegion = K.s4Sf(
                    (int)(cropLeft + 1),
                    (int)cropTop + 1,
                    Math.Min((int)cropRight - 1, (int)n4W3.W4WA.p4Wp(ActualWidth - 2)),
                    Math.Min((int)cropBottom - 1, (int)n4W3.W4WA.a4Wx(ActualHeight - 2))
                );

            // Remove the hole from the base region
            K.S4SI(baseRegion, baseRegion, holeRegion, 4);

            K.l4SF(windowHandle, baseRegion, true);

            // Open the popup
            CropFramePopup.IsOpen = true;

            // Calculate new popup offset
            popupHorizontalOffset = n4W3.W4WA.J4WS(cropLeft);
            // These offsets are only stored here. UpdateLocation is what applies them to the
            // popup.
            popupVerticalOffset = n4W3.W4WA.B4WP(cropTop);

            // Calculate new grid width and height
            CropFramePopupGrid.Width = n4W3.W4WA.J4WS(cropRight - cropLeft + 1);
            // The +1 makes both edges inclusive. For example, left 10 and right 110 give a width
            // of 101 before conversion.
            CropFramePopupGrid.Height = n4W3.W4WA.B4WP(cropBottom - cropTop + 1);
        }

        /// <summary>
        /// Displays the colored hover crop rect area.
        /// </summary>
        public void PaintRect()
        {
            // Show the window opacity and area inside the crop rect
            Opacity = 1;
            CropFramePopupGrid.Opacity = 1;
        }

        /// <summary>
        /// Gets called when the relative parent window is being moved and the visual elements should stay anchored to it.
        /// </summary>
        public void UpdateLocation()
        {
            // Reposition this window to align with the relative parent window
            Left = relativeParentWindow.Left;
            // The window takes the parent's Left and Top as they are, with no conversion.
            Top = relativeParentWindow.Top;

            G8W.G8N.C85(CropFramePopup, windowHandle, popupHorizontalOffset, popupVerticalOffset, true);

            L47R.K47g.d47m(windowHandle, relativeParentWindow.NHr());
        }
    }
}
