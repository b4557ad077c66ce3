using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

using K = Interop2.NativeMethods;

namespace BriroTix.UI.Features.HoverPreview
{
    /// <summary>
    /// Represents a window that shows a visual overlay over
    /// a source window based on mouse interactivity.
    /// </summary>
    public partial class HoverCropRectPreviewWindow : Window
    {
        private readonly BriroTix.HoverPreviewItem relativeParentWindow;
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
        public HoverCropRectPreviewWindow(BriroTix.HoverPreviewItem relativeParentWindow) : this()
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
                K.DeleteObject(baseRegion);
                baseRegion = IntPtr.Zero;
            }

            if (holeRegion != IntPtr.Zero)
            {
                K.DeleteObject(holeRegion);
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
                K.DeleteObject(baseRegion);
            }
            // Rebuilt on every call, so the region follows the window's current ActualWidth and
            // ActualHeight.
            baseRegion = K.CreateRectRgn(0, 0, (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(ActualWidth), (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(ActualHeight));

            // Set the "hole" that will be the hover crop rect
            if (holeRegion != IntPtr.Zero)
            {
                K.DeleteObject(holeRegion);
            }
            // The hole sits one pixel inside each crop edge. For example, crop 10,20 to 110,60
            // gives 11,21 to 109,59, with the right and bottom edges also capped by the converted
            // size minus 2.
            holeRegion = K.CreateRectRgn(
                    (int)(cropLeft + 1),
                    (int)cropTop + 1,
                    Math.Min((int)cropRight - 1, (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(ActualWidth - 2)),
                    Math.Min((int)cropBottom - 1, (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(ActualHeight - 2))
                );

            // Remove the hole from the base region
            K.CombineRgn(baseRegion, baseRegion, holeRegion, 4);

            K.SetWindowRgn(windowHandle, baseRegion, true);

            // Open the popup
            CropFramePopup.IsOpen = true;

            // Calculate new popup offset
            popupHorizontalOffset = Wpf.Helpers.WpfHelpers.ToDipX(cropLeft);
            // These offsets are only stored here. UpdateLocation is what applies them to the
            // popup.
            popupVerticalOffset = Wpf.Helpers.WpfHelpers.ToDipY(cropTop);

            // Calculate new grid width and height
            CropFramePopupGrid.Width = Wpf.Helpers.WpfHelpers.ToDipX(cropRight - cropLeft + 1);
            // The +1 makes both edges inclusive. For example, left 10 and right 110 give a width
            // of 101 before conversion.
            CropFramePopupGrid.Height = Wpf.Helpers.WpfHelpers.ToDipY(cropBottom - cropTop + 1);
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

            WpfExtensions.WindowExtensions.MovePopup(CropFramePopup, windowHandle, popupHorizontalOffset, popupVerticalOffset, true);

            Platform.WindowNative.PlaceAfterIfChanged(windowHandle, relativeParentWindow.DwmControlWindowHandle);
        }
    }
}
