/*
 * Bitmaps for the shrink box's taskbar thumbnail and live preview: a capture of a window, the
 * crop of a capture, and a window icon with a small badge drawn over it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Capture
{
    public static class ImageCapture
    {
        /// <summary>
        /// Draws the window, even when covered, into a bitmap of its size; null when the window
        /// has no size or cannot be drawn.
        /// </summary>
        public static Bitmap CaptureWindow(IntPtr handle)
        {
            Interop2.NativeMethods.NativeRect rect = default;
            if (!Interop2.NativeMethods.GetWindowRect(handle, ref rect))
                return null;
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0)
                return null;
            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bool drawn;
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                IntPtr hdc = graphics.GetHdc();
                // PW_RENDERFULLCONTENT (2) also draws DirectX and browser content.
                drawn = Interop2.NativeMethods.PrintWindow(handle, hdc, 2);
                graphics.ReleaseHdc(hdc);
            }
            if (drawn)
                return bitmap;
            bitmap.Dispose();
            return null;
        }

        /// <summary>The part of the bitmap inside it at x, y with the given size.</summary>
        public static Bitmap CropBitmap(Bitmap source, int x, int y, int width, int height)
        {
            return source.Clone(ClampToBitmap(source, x, y, width, height), source.PixelFormat);
        }

        /// <summary>
        /// As CropBitmap, but always 32 bits with alpha, the only form DWM takes for a live
        /// preview.
        /// </summary>
        public static Bitmap CropBitmapForLivePreview(Bitmap source, int x, int y, int width, int height)
        {
            return source.Clone(ClampToBitmap(source, x, y, width, height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }

        private static Rectangle ClampToBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var area = Rectangle.Intersect(new Rectangle(x, y, width, height), new Rectangle(0, 0, source.Width, source.Height));
            return area.IsEmpty ? new Rectangle(0, 0, source.Width, source.Height) : area;
        }

        /// <summary>The icon with the badge over its lower right quarter.</summary>
        public static ImageSource OverlayIcon(ImageSource icon, ImageSource badge)
        {
            int width = (int)Math.Ceiling(icon.Width);
            int height = (int)Math.Ceiling(icon.Height);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawImage(icon, new Rect(0, 0, width, height));
                context.DrawImage(badge, new Rect(width / 2d, height / 2d, width / 2d, height / 2d));
            }
            var result = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            return result;
        }
    }
}
