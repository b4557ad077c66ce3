using System.Runtime.InteropServices;

namespace BriroTix.DataUnits
{
    /// <summary>
    /// A Win32 RECT, as handed to the EnumDisplayMonitors callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
