using System;
using System.Windows.Threading;
using WMForms = System.Windows.Forms;
using WMInput = System.Windows.Input;
using ColorD = System.Drawing.Color;

namespace BriroTix.UI.Features.HoverPreview
{
    /// <summary>
    /// Draws the current cursor on a click-through form
    /// that is anchored to a source window.
    /// </summary>
    public class HoverCropRectPreview
    {
        private double leftPadding;
        private double topPadding;

        /// <summary>
        /// The form background, its TransparencyKey and the color used to clear the canvas are all
        /// 128,128,128. These must stay identical so everything except the cursor pixels shows
        /// through.
        /// </summary>
        private readonly HoverCropRectPreviewForm previewForm;

        private readonly BriroTix.HoverPreviewItem sourceWindow;

        /// <summary>
        /// Wraps the source window's handle so it can be passed as the form owner. The handle is
        /// assigned on ShowAreaPreview and released on HideAreaPreview.
        /// </summary>
        private readonly WMForms.NativeWindow ownerWindow;

        /// <summary>
        /// Created once for the form's lifetime. Drawing on it is not retained, which is why
        /// redraws are queued after showing.
        /// </summary>
        private readonly System.Drawing.Graphics graphics;

        private WMForms.Cursor drawnCursor;

        /// <summary>
        /// This timer fires once per show: the tick redraws and then stops it.
        /// </summary>
        private readonly DispatcherTimer redrawTimer;

        /// <summary>
        /// Gets a value indicating whether the preview form is visible.
        /// </summary>
        public bool AreaPreviewShown
        {
            get
            {
                return previewForm?.Visible ?? false;
            }
        }

        /// <summary>
        /// Gets or sets the relative X location to display the 
        /// window preview at relative to the source window's left edge.
        /// </summary>
        public double LeftPadding { get => leftPadding; set => leftPadding = value; }

        /// <summary>
        /// Gets or sets the relative Y location to display the 
        /// window preview at relative to the source window's top edge.
        /// </summary>
        public double TopPadding { get => topPadding; set => topPadding = value; }

        /// <summary>
        /// Gets the drawing canvas width used to draw a preview of the hover window area.
        /// </summary>
        public int Width => previewForm?.Width ?? 0;

        /// <summary>
        /// Gets the drawing canvas height used to draw a preview of the hover window area.
        /// </summary>
        public int Height => previewForm?.Height ?? 0;

        /// <summary>
        /// Starts as Default, and HideAreaPreview resets it to Default.
        /// </summary>
        private WMForms.Cursor currentCursor = WMForms.Cursors.Default;

        /// <summary>
        /// Creates a new instance of the <see cref="HoverCropRectPreview"/> class using a
        /// supplied source window to anchor the preview form to.
        /// </summary>
        /// <param name="sourceWindow">
        /// The window the preview form is anchored to.
        /// </param>
        public HoverCropRectPreview(BriroTix.HoverPreviewItem sourceWindow)
        {
            this.sourceWindow = sourceWindow;

            // MinimumSize 1x1 keeps the form from collapsing to zero. The 32x32 starting size is
            // converted before the cast.
            previewForm = new HoverCropRectPreviewForm
            {
                FormBorderStyle = WMForms.FormBorderStyle.None,
                TransparencyKey = ColorD.FromArgb(128, 128, 128),
                BackColor = ColorD.FromArgb(128, 128, 128),
                MinimumSize = new System.Drawing.Size(1, 1),
                Width = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(32),
                Height = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(32),
                ShowInTaskbar = false,
            };

            ownerWindow = new WMForms.NativeWindow();

            graphics = previewForm.CreateGraphics();

            redrawTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            redrawTimer.Tick += RedrawTimer_Tick;
        }

        /// <summary>
        /// Reveals the preview form owned by the source window.
        /// </summary>
        public void ShowAreaPreview()
        {
            // Hide the form if it is still shown and restore its opacity
            if (previewForm.Visible)
            {
                previewForm.Hide();
                previewForm.Opacity = 1;
            }

            // Show the form owned by the source window
            ownerWindow.AssignHandle(sourceWindow.DwmControlWindowHandle);

            previewForm.Show(ownerWindow);

            // Queued at ApplicationIdle so the redraw runs after pending dispatcher work, once the
            // form is on screen. The timer then repaints once more after 2 seconds.
            AppCore.ShellApplication.GetAppInstance().Dispatcher.BeginInvoke(new Action(ForceRedraw), DispatcherPriority.ApplicationIdle);

            redrawTimer.Start();
        }

        /// <summary>
        /// Reverts the view effect on the window and resets to initial state.
        /// </summary>
        public void HideAreaPreview()
        {
            // The form stays Visible here, so AreaPreviewShown still returns true after this call.
            previewForm.Opacity = 0;

            ownerWindow.ReleaseHandle();

            redrawTimer.Stop();

            currentCursor = WMForms.Cursors.Default;
            // A null drawnCursor makes the next NHK call draw even if the cursor has not changed.
            drawnCursor = null;
        }

        /// <summary>
        /// Moves the preview form to the front of the z-order.
        /// </summary>
        public void ShowInFront()
        {
            Interop2.NativeMethods.SetWindowPos(
                previewForm.Handle,
                Interop2.NativeMethods.HwndTopmost,
                0,
                0,
                0,
                0,
                19 // SWP_NOSIZE|SWP_NOMOVE|SWP_NOACTIVATE
            );
        }

        /// <summary>
        /// Moves the preview form to remain anchored to the source window.
        /// </summary>
        public void FollowOwner()
        {
            // Padding is added after converting the source position, and the cast truncates. For
            // example, 100 plus 10.7 gives 110.
            previewForm.Left = (int)(Wpf.Helpers.WpfHelpers.DipsToPixelsX(sourceWindow.Left) + LeftPadding);
            previewForm.Top = (int)(Wpf.Helpers.WpfHelpers.DipsToPixelsY(sourceWindow.Top) + TopPadding);
        }

        /// <summary>
        /// Gets called to update the cursor image for this window if necessary.
        /// </summary>
        /// <param name="force">
        /// <see langword="true"/> to force the cursor image to be updated; otherwise <see langword="false"/>.
        /// </param>
        private void NHK(bool force = false)
        {
            // Skips the repaint when the same cursor is already drawn, unless forced. A null
            // drawnCursor means nothing has been drawn yet.
            if (force == false && 
                drawnCursor != null && 
                currentCursor == drawnCursor)
            {
                return;
            }

            // The canvas is cleared to the transparency color, then the cursor is drawn at the
            // origin using its converted size.
            System.Drawing.Rectangle paintRect = new System.Drawing.Rectangle()
            {
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(
                    (int)Wpf.Helpers.WpfHelpers.ToDipX(currentCursor.Size.Width), 
                    (int)Wpf.Helpers.WpfHelpers.ToDipY(currentCursor.Size.Height))
            };

            // Clear the drawing surface for painting.
            graphics.Clear(ColorD.FromArgb(128, 128, 128));

            currentCursor.Draw(graphics, paintRect);

            drawnCursor = currentCursor;
        }

        /// <summary>
        /// Sets the cursor image shown on the 
        /// window preview surface to the specified value.
        /// </summary>
        /// <param name="current">The <see cref="WMInput.Cursor"/> to display.</param>
        public void SetCurrentCursor(WMInput.Cursor current)
        {
            // Match the input cursor to the form cursor

            if (current == WMInput.Cursors.Arrow)
            {
                currentCursor = WMForms.Cursors.Arrow;
            }
            else if (current == WMInput.Cursors.Wait)
            {
                currentCursor = WMForms.Cursors.WaitCursor;
            }
            else if (current == WMInput.Cursors.Hand)
            {
                currentCursor = WMForms.Cursors.Hand;
            }
            else if (current == WMInput.Cursors.No)
            {
                currentCursor = WMForms.Cursors.No;
            }
            else if (current == WMInput.Cursors.AppStarting)
            {
                currentCursor = WMForms.Cursors.AppStarting;
            }
            else if (current == WMInput.Cursors.Cross)
            {
                currentCursor = WMForms.Cursors.Cross;
            }
            else if (current == WMInput.Cursors.Help)
            {
                currentCursor = WMForms.Cursors.Help;
            }
            else if (current == WMInput.Cursors.IBeam)
            {
                currentCursor = WMForms.Cursors.IBeam;
            }
            else if (current == WMInput.Cursors.SizeAll)
            {
                currentCursor = WMForms.Cursors.SizeAll;
            }
            else if (current == WMInput.Cursors.SizeNESW)
            {
                currentCursor = WMForms.Cursors.SizeNESW;
            }
            else if (current == WMInput.Cursors.SizeNS)
            {
                currentCursor = WMForms.Cursors.SizeNS;
            }
            else if (current == WMInput.Cursors.SizeNWSE)
            {
                currentCursor = WMForms.Cursors.SizeNWSE;
            }
            else if (current == WMInput.Cursors.SizeWE)
            {
                currentCursor = WMForms.Cursors.SizeWE;
            }
            else if (current == WMInput.Cursors.UpArrow)
            {
                currentCursor = WMForms.Cursors.UpArrow;
            }
            else if (current == WMInput.Cursors.None)
            {
                // A hidden cursor is still drawn as an arrow, the same as any cursor not listed
                // above.
                currentCursor = WMForms.Cursors.Arrow;
            }
            else
            {
                currentCursor = WMForms.Cursors.Arrow;
            }

            // The standard WinForms cursors are shared instances, so NHK's reference check
            // repaints only when the mapped cursor actually changes.
            NHK(false);
        }

        private void RedrawTimer_Tick(object sender, EventArgs e)
        {
            // The redraw is forced whatever the cursor state, and stopping the timer keeps it to
            // one tick per show.
            NHK(true);
            redrawTimer.Stop();
        }

        private void ForceRedraw()
        {
            NHK(true);
        }
    }
}
