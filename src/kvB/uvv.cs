using System;
using System.Runtime.InteropServices;
using System.Windows;
using B4WF;
using y4eq;

namespace kvB
{
    /// <summary>
    ///     Information about the users mouse cursor and buttons
    /// </summary>
    public class uvv
    {
        /// <summary>
        ///     IDC_APPSTARTING cursor id
        /// </summary>
        private const int IdcAppStarting = 32648;

        /// <summary>
        ///     The size of the structure in bytes
        /// </summary>
        private readonly int cursorInfoSize = Marshal.SizeOf(typeof(a4WH.D45x));

        /// <summary>
        ///     Whether the full cursor info (including the cursor handle) is requested.
        /// </summary>
        private bool captureCursorInfo;

        /// <summary>
        ///     Mouse and button info
        /// </summary>
        private a4WH.D45x cursorInfo;

        /// <summary>
        ///     Storage for IDC_APPSTARTING: an arrow with an accompanying hourglass.
        /// </summary>
        private nint? appStartingCursor;

        /// <summary>
        ///     Storage for the handle of the window under the cursor
        /// </summary>
        /// <remarks>
        ///     This is reset whenever the cursor info is refreshed. The handle will change so this object should not be stored.
        /// </remarks>
        private nint? cursorWindow;

        /// <summary>
        ///     Gets a value indicating whether the full cursor info is requested.
        /// </summary>
        public bool tvk()
        {
            return captureCursorInfo;
        }

        /// <summary>
        ///     Sets a value indicating whether the full cursor info is requested.
        /// </summary>
        public void Uvz(bool value)
        {
            captureCursorInfo = value;
        }

        /// <summary>
        ///     Gets the cursor position
        /// </summary>
        public a4WH.Y45p JB4()
        {
            // Returns the position from the last cvr call, not a live reading.
            return cursorInfo.b45o;
        }

        /// <summary>
        ///     Gets the cursor handle
        /// </summary>
        public nint aBe()
        {
            return cursorInfo.B45D;
        }

        /// <summary>
        ///     Gets the IDC_APPSTARTING cursor: an arrow with an accompanying hourglass.
        /// </summary>
        public nint xBl()
        {
            return GetCursorHandle(ref appStartingCursor, IdcAppStarting);
        }

        /// <summary>
        ///     Gets the mouse information
        /// </summary>
        public void cvr()
        {
            if (tvk())
            {
                // The size field must be set before each full query.
                cursorInfo.Q450 = cursorInfoSize;
                a4WH.h4a3(ref cursorInfo);
            }
            else
            {
                // Only the position is refreshed here; the cursor handle from aBe keeps whatever
                // the last full query left.
                a4WH.h4aA(out cursorInfo.b45o);
            }

            // The cached window under the cursor belongs to the old position, so it is dropped on
            // every refresh.
            cursorWindow = null;
        }

        /// <summary>
        ///     Gets the HWND of the window that the mouse is over. This could be a child (like a task bar icon)
        /// </summary>
        public nint Nvu()
        {
            // Not cached: each call hit-tests the current stored position again.
            return a4WH.Y4aS(a4WH.P4aa(cursorInfo.b45o), 2u);
        }

        /// <summary>
        ///     Gets (and caches) the HWND of the window that the mouse is over
        /// </summary>
        public nint jvQ()
        {
            // Cached until the next cvr call.
            if (!cursorWindow.HasValue) cursorWindow = Nvu();
            if (!cursorWindow.HasValue) return IntPtr.Zero;
            return cursorWindow.Value;
        }

        /// <summary>
        ///     Gets the wrapped window for jvQ
        /// </summary>
        public nint EvV()
        {
            return d4ee.V4eU(jvQ());
        }

        /// <summary>
        ///     Gets the wrapped window for Nvu
        /// </summary>
        public nint lvw()
        {
            return d4ee.V4eU(Nvu());
        }

        /// <summary>
        ///     Gets a cursor handle (and caches the result)
        /// </summary>
        /// <param name="currentValue">Storage for the cached handle.</param>
        /// <param name="cursorId">Standard cursor type (such as IDC_CROSS)</param>
        /// <returns>The cursor handle</returns>
        private nint GetCursorHandle(ref nint? currentValue, int cursorId)
        {
            // Loaded once per field. Whatever the load returns, zero included, is cached and not
            // retried.
            if (!currentValue.HasValue) currentValue = a4WH.x4aN(IntPtr.Zero, cursorId, 2u, 0, 0, 32768u);

            return currentValue.Value;
        }

        /// <summary>
        ///     Checks the primary mouse button, taking swapped buttons into account
        /// </summary>
        public static bool Tvj()
        {
            // With swapped buttons, 2 is checked instead of 1, so this follows the user's primary
            // button.
            return L47R.K47g.y47t(SystemParameters.SwapButtons ? 2 : 1);
        }
    }
}
