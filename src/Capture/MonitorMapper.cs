/*
 * The capture-based auto-move's picture of one monitor. Each pass takes a screenshot of the
 * monitor, draws the captured windows over it from the bottom of the z-order up, then maps every
 * row into runs of one colour: a run is blank space an anchor can sit on without covering
 * content. GetFreeRun answers for a point relative to the monitor's top-left corner.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Interop2;

namespace Capture
{
    public class MonitorMapper : IDisposable
    {
        private readonly IntPtr monitor;
        private NativeMethods.NativeRect area;
        private Bitmap screenshot;
        /// <summary>For each pixel, the first column after its run (row-major).</summary>
        private int[] runEnds;
        /// <summary>For each pixel, the first column of its run (row-major).</summary>
        private int[] runStarts;
        private int width;
        private int height;

        public MonitorMapper(IntPtr monitor)
        {
            this.monitor = monitor;
        }

        public IntPtr GetMonitorHandle() => monitor;

        /// <summary>Takes the screenshot; false when the monitor is gone or has no size.</summary>
        public bool BeginScreenshot()
        {
            var info = new NativeMethods.MonitorInfo();
            if (!NativeMethods.GetMonitorInfo(monitor, info))
                return false;
            area = info.MonitorArea;
            int w = area.Right - area.Left;
            int h = area.Bottom - area.Top;
            if (w <= 0 || h <= 0)
                return false;
            screenshot?.Dispose();
            screenshot = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(screenshot))
                graphics.CopyFromScreen(area.Left, area.Top, 0, 0, new Size(w, h));
            return true;
        }

        /// <summary>Draws the window's own capture where the window lies on this monitor.</summary>
        public void DrawWindow(WindowCapture capture)
        {
            if (screenshot == null)
                return;
            IntPtr handle = capture.GetWindow().Handle();
            var rect = default(NativeMethods.NativeRect);
            if (!NativeMethods.GetWindowRect(handle, ref rect))
                return;
            using (Bitmap image = Capture.ImageCapture.CaptureWindow(handle))
            {
                if (image == null)
                    return;
                using (Graphics graphics = Graphics.FromImage(screenshot))
                    graphics.DrawImageUnscaled(image, rect.Left - area.Left, rect.Top - area.Top);
            }
        }

        /// <summary>Splits every row of the picture into runs of one colour.</summary>
        public void BuildMap()
        {
            width = screenshot.Width;
            height = screenshot.Height;
            var pixels = new int[width * height];
            BitmapData data = screenshot.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
            }
            finally
            {
                screenshot.UnlockBits(data);
            }
            runStarts = new int[pixels.Length];
            runEnds = new int[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                int row = y * width;
                int start = 0;
                for (int x = 1; x <= width; x++)
                {
                    if (x < width && pixels[row + x] == pixels[row + start])
                        continue;
                    for (int i = start; i < x; i++)
                    {
                        runStarts[row + i] = start;
                        runEnds[row + i] = x;
                    }
                    start = x;
                }
            }
        }

        /// <summary>Lets the picture go; the run map stays for GetFreeRun until the next pass.</summary>
        public void EndScreenshot()
        {
            screenshot?.Dispose();
            screenshot = null;
        }

        /// <summary>The run holding the point, or null outside the monitor or before a map.</summary>
        public FreeRun GetFreeRun(int x, int y)
        {
            if (runEnds == null || x < 0 || y < 0 || x >= width || y >= height)
                return null;
            int index = y * width + x;
            return new FreeRun(runEnds[index] - runStarts[index], x - runStarts[index]);
        }

        public void Dispose()
        {
            EndScreenshot();
            runStarts = runEnds = null;
        }

        /// <summary>A run of one colour in a row: its length and the point's offset into it.</summary>
        public class FreeRun
        {
            private readonly int length;
            private readonly int offset;

            public FreeRun(int length, int offset)
            {
                this.length = length;
                this.offset = offset;
            }

            public int Length() => length;

            public int Offset() => offset;
        }
    }
}
