using System;
using System.Windows.Forms;

namespace BriroTix.Tray
{
	/// <summary>
	/// Определение прямоугольника значка NotifyIcon в области уведомлений.
	/// https://stackoverflow.com/questions/25712332/get-the-bounding-rectangle-of-a-notifyicon-in-the-notification-tray
	/// </summary>
	public class NotifyIconHelper
	{
        /// <summary>
        /// Returns an HRESULT, and 0 means S_OK.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconGetRect", SetLastError = true)]
        static extern int Shell_NotifyIconGetRect([System.Runtime.InteropServices.In]ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

        /// <summary>
        /// The rectangle is meaningful only when this returns true. RECT edges become a size, so
        /// Left 100 and Right 124 give a width of 24.
        /// </summary>
        public static bool GetNotifyIconRectangle(NotifyIcon notifyIcon, out System.Drawing.Rectangle rectangle)
        {
        	RECT rect;
        	rect = new RECT();
        	NOTIFYICONIDENTIFIER notifyIconIdentifier;
        	notifyIconIdentifier = new NOTIFYICONIDENTIFIER();
        	// The shell requires cbSize to be the marshaled structure size. The icon is then
        	// identified by hWnd and uID.
        	notifyIconIdentifier.cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NOTIFYICONIDENTIFIER>(notifyIconIdentifier);
        	notifyIconIdentifier.hWnd = GetAssociatedWindowHandle(notifyIcon);
         	notifyIconIdentifier.uID = GetAssociatedId(notifyIcon);
         	int result = Shell_NotifyIconGetRect(ref notifyIconIdentifier, out rect);
        	rectangle = new System.Drawing.Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        	return result == 0;
        }
        
        /// <summary>
        /// Gets the system tray window handle of the specified <paramref name="notifyIcon"/>.
        /// </summary>
        /// <param name="notifyIcon">The notify icon.</param>
        static private IntPtr GetAssociatedWindowHandle(NotifyIcon notifyIcon)
        {
            // Use reflection to get the (internal and readonly) window property of the notify icon
            if (windowPropertyInfo == null)
            {
                throw new InvalidOperationException("[Useful error message]");
            }

            // The value is null if the window field holds no NativeWindow, and that case throws.
            NativeWindow associatedWindow = windowPropertyInfo.GetValue(notifyIcon) as NativeWindow;

            if (associatedWindow == null)
            {
                throw new InvalidOperationException("[Useful error message]");
            }

            return associatedWindow.Handle;
        }
        
        private static int GetAssociatedId(NotifyIcon notifyIcon)
        {
            if (idPropertyInfo == null)
            {
                throw new InvalidOperationException("[Useful error message]");
            }
            return (int)idPropertyInfo.GetValue(notifyIcon);
        }
        
        /// <summary>
        /// Reads the private "window" and "id" fields of NotifyIcon. If the framework names them
        /// differently, these are null and both lookups throw InvalidOperationException.
        /// </summary>
        static System.Reflection.FieldInfo windowPropertyInfo = typeof(NotifyIcon).GetField("window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        static System.Reflection.FieldInfo idPropertyInfo = typeof(NotifyIcon).GetField("id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
 
        /// <summary>
        /// The layout must match the native NOTIFYICONIDENTIFIER.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct NOTIFYICONIDENTIFIER
        {
            public int cbSize;
            public System.IntPtr hWnd;
            public int uID;
            public System.Guid guidItem;
        }

        /// <summary>
        /// Holds edges, not width and height.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
