using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace G8W
{
    public static class G8N
    {
        /// <summary>
        /// Returns the handle of the popup's own window, read from its Child as P8S does. A closed
        /// popup gives IntPtr.Zero.
        /// </summary>
        public static IntPtr P8a(this Popup popup)
        {
            if (!popup.IsOpen)
            {
                return IntPtr.Zero;
            }
            IntPtr? hWnd = (PresentationSource.FromVisual(popup.Child) as HwndSource)?.Handle;
            if (!hWnd.HasValue)
            {
                return IntPtr.Zero;
            }
            return hWnd.Value;
        }

        /// <summary>
        /// The popup's child lives in its own HwndSource, so this is the popup window's handle.
        /// Gives IntPtr.Zero when the popup is closed or has no source yet.
        /// </summary>
        public static IntPtr P8S(this Popup popup)
        {
            if (!popup.IsOpen)
            {
                return IntPtr.Zero;
            }
            IntPtr? hWnd = (PresentationSource.FromVisual(popup.Child) as HwndSource)?.Handle;
            if (!hWnd.HasValue)
            {
                return IntPtr.Zero;
            }
            return hWnd.Value;
        }

        /// <summary>
        /// Does nothing when the popup is closed, but throws if it is open without a handle.
        /// </summary>
        public static void C85(this Popup popup, IntPtr parentHandle, double x, double y, bool topMost = false)
        {
            if (!popup.IsOpen)
            {
                return;
            }
            IntPtr? hWnd = (PresentationSource.FromVisual(popup.Child) as HwndSource)?.Handle;
            if (!hWnd.HasValue)
            {
                throw new Exception("Unable to move popup");
            }
            x = n4W3.W4WA.p4Wp(x);
            y = n4W3.W4WA.a4Wx(y);
            // The cast drops fractions, so 10.7 becomes 10.
            var ptPopup = new B4WF.a4WH.Y45p((int)x, (int)y);
            B4WF.a4WH.V4ao(parentHandle, ref ptPopup);
            if(topMost) B4WF.a4WH.z4aT(hWnd.Value, new IntPtr(-1), ptPopup.C457, ptPopup.M45P, 0, 0, 0x0001 | 0x0010); // HWND_TOPMOST, SWP_NOSIZE | SWP_NOACTIVATE
            else L47R.K47g.T479(hWnd.Value, ptPopup.C457, ptPopup.M45P);
        }

        /// <summary>
        /// Writes only on change, so no local value is set when the visibility already matches.
        /// </summary>
        public static void S8p(this UIElement element, Visibility visibility)
        {
            if (element.Visibility != visibility)
            {
                element.Visibility = visibility;
            }
        }

        /// <summary>
        /// Hidden is never used. False collapses the element so it takes no layout space.
        /// </summary>
        public static void M87(this UIElement element, bool visible)
        {
            element.S8p(visible ? Visibility.Visible : Visibility.Collapsed);
        }

        public static async Task B8P(this Window window)
        {
            window.Show();
            await window.Q8x();
        }

        /// <summary>
        /// Completes on Closing, before the window is gone. TrySetResult keeps a second Closing
        /// from throwing.
        /// </summary>
        public static async Task Q8x(this Window window)
        {
            // Create a TaskCompletionSource to represent the window's completion
            var tcs = new TaskCompletionSource<object>();

            // Define the event handler to set the result when the window closes
            void OnClosing(object sender, CancelEventArgs args)
            {
                // Set the result when the event is fired
                tcs.TrySetResult(null);
            }

            // Subscribe to the Closing event
            window.Closing += OnClosing;

            // Wait for the window to close
            await tcs.Task;
        }

        public static bool H80(this Window window)
        {
            // Throws if Foreground is not a SolidColorBrush. The weights 2, 5 and 1 give a maximum
            // of 2040, so white counts as light. Mid grey at 128 gives exactly 1024 and does not.
            var foreground = (SolidColorBrush)window.Foreground;
            int i = 5 * foreground.Color.G + 2 * foreground.Color.R + foreground.Color.B;
            return i > 1024;
        }
    }
}
