using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LP8C;
using qH;

namespace WindowTools {
    public static class WindowUtils {
        /// <summary>
        /// A closed popup has no presentation source, so zero is returned without looking one up.
        /// </summary>
        public static IntPtr GetHandle(this Popup p) {
            if (!p.IsOpen)
                return IntPtr.Zero;
            var hwnd = (HwndSource) PresentationSource.FromVisual(p.Child);
            return hwnd?.Handle ?? IntPtr.Zero;
        }

        /// <summary>
        /// Looks up the source of the popup's Child, as GetHandle does.
        /// </summary>
        public static IntPtr GetChildHandle(this Popup p) {
            if (!p.IsOpen)
                return IntPtr.Zero;
            var hwnd = (HwndSource) PresentationSource.FromVisual(p.Child);
            return hwnd?.Handle ?? IntPtr.Zero;
        }

        /// <summary>
        /// Does nothing while closed, but throws if an open popup's child has no HwndSource.
        /// </summary>
        public static void MoveTo(this Popup p, IntPtr hWndInsertAfter, double x, double y, bool SWP_NOACTIVATE = false) {
            if (!p.IsOpen)
                return;

            var hwnd = (HwndSource) PresentationSource.FromVisual(p.Child);
            if (hwnd == null)
                throw new Exception("Unable to move popup");

            x = LP8C.AP8Q.oP8T(x);
            y = LP8C.AP8Q.oP85(y);
            var rect = new sP3p.aP3x.IPLT((int) x, (int) y);
            sP3p.aP3x.bP3b(hWndInsertAfter, ref rect);

            // This branch passes -1 in place of hWndInsertAfter and zeros for the remaining
            // values; here hWndInsertAfter only feeds bP3b.
            if (SWP_NOACTIVATE)
                sP3p.aP3x.AP3e(hwnd.Handle, new IntPtr(-1), rect.mPL6, rect.CPL9, 0, 0, 0x0001 | 0x0010);
            else
                KPva.ePvs.tPvz(hwnd.Handle, rect.mPL6, rect.CPL9);
        }

        /// <summary>
        /// Skipping an equal write leaves a bound or styled value in place.
        /// </summary>
        public static void SetVisibility(this UIElement a, Visibility visibility) {
            if (a.Visibility != visibility)
                a.Visibility = visibility;
        }

        /// <summary>
        /// False maps to Collapsed, so the element gives up its layout space.
        /// </summary>
        public static void SetVisible(this UIElement a, bool visibility) {
            SetVisibility(a, visibility ? Visibility.Visible : Visibility.Collapsed);
        }

        public static async Task ShowAndWaitAsync(this Window a) {
            a.Show();

            await a.WaitForClosingAsync();
        }

        /// <summary>
        /// Completes on Closing, so a close that is later cancelled still ends the wait.
        /// TrySetResult tolerates repeated Closing events, and the handler stays subscribed.
        /// </summary>
        public static async Task WaitForClosingAsync(this Window window) {
            var tsc = new TaskCompletionSource<object>();
            window.Closing += (sender, args) => { tsc.TrySetResult(null); };
            await tsc.Task;
        }

        /// <summary>
        /// Weights 2R+5G+B give at most 2040. White scores 2040 and is light; grey 128 scores
        /// exactly 1024 and is not. Throws for brushes that are not solid.
        /// </summary>
        public static bool IsForegroundLight(this Window a) {
            var color = (SolidColorBrush) a.Foreground;
            return 5 * color.Color.G + 2 * color.Color.R + color.Color.B > 1024;
        }
    }
}
