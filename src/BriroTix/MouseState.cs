using System;
using System.Runtime.InteropServices;
using System.Windows;
using BriroTix.Win32PInvoke;

namespace BriroTix
{
    /// <summary>
    /// Holds the current mouse location and cursor.
    /// </summary>
    public class MouseState
    {
        #region Fields

        const int OCR_NO = 32648;
        const uint IMAGE_CURSOR = 2;
        const uint LR_SHARED = 0x8000;
        const uint GA_ROOT = 2;

        /// <summary>
        /// When TrackCursor is off, only ptScreenPos is refreshed, so Cursor keeps its last tracked
        /// value.
        /// </summary>
        CottonAPI.CURSORINFO _cursorInfo;
        IntPtr? _noCursor;
        /// <summary>Cached root window under the mouse, cleared on each update.</summary>
        IntPtr? _windowUnderMouse;
        readonly int _cursorInfoSize = Marshal.SizeOf(typeof(CottonAPI.CURSORINFO));
        #endregion
        #region Public Members

        /// <summary>Whether to read the full cursor info rather than only the position.</summary>
        public bool TrackCursor { get; set; }

        public CottonAPI.POINT Position => _cursorInfo.ptScreenPos;

        public IntPtr Cursor => _cursorInfo.hCursor;

        public IntPtr NoCursor => LoadCursor(ref _noCursor, OCR_NO);

        /// <summary>Read the current mouse state.</summary>
        public void Update()
        {
            if (TrackCursor)
            {
                // GetCursorInfo requires cbSize to be set before every call.
                _cursorInfo.cbSize = _cursorInfoSize;
                CottonAPI.GetCursorInfo(ref _cursorInfo);
            }
            else
            {
                CottonAPI.GetCursorPos(out _cursorInfo.ptScreenPos);
            }
            // Clearing the cache makes GetCachedWindowUnderMouse do at most one lookup per sample.
            _windowUnderMouse = null;
        }

        public IntPtr GetWindowUnderMouse()
        {
            // GA_ROOT maps a child control under the point to its top-level window.
            return CottonAPI.GetAncestor(CottonAPI.WindowFromPoint(_cursorInfo.ptScreenPos), GA_ROOT);
        }

        public IntPtr GetCachedWindowUnderMouse()
        {
            if (!_windowUnderMouse.HasValue)
            {
                _windowUnderMouse = GetWindowUnderMouse();
            }
            if (!_windowUnderMouse.HasValue)
            {
                return IntPtr.Zero;
            }
            return _windowUnderMouse.Value;
        }

        public IntPtr GetResolvedWindowUnderMouse()
        {
            return Core.ResolveWindow(GetCachedWindowUnderMouse());
        }

        public IntPtr GetResolvedWindowUnderMouseNow()
        {
            return Core.ResolveWindow(GetWindowUnderMouse());
        }

        /// <summary>Whether the primary mouse button is down, taking swapped buttons into account.</summary>
        public static bool IsPrimaryButtonDown()
        {
            // Virtual key 1 is the left button and 2 is the right. With swapped buttons, the right
            // button is the primary one.
            return Win32Helpers.IsKeyDown(SystemParameters.SwapButtons ? 2 : 1);
        }
        #endregion
        #region Private Methods

        private IntPtr LoadCursor(ref IntPtr? cache, int cursorId)
        {
            if (!cache.HasValue)
            {
                // LR_SHARED returns a shared system cursor, which is loaded once and must not be
                // destroyed.
                cache = CottonAPI.LoadImage(IntPtr.Zero, cursorId, IMAGE_CURSOR, 0, 0, LR_SHARED);
            }
            return cache.Value;
        }
        #endregion
    }
}
