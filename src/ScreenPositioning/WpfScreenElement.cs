/*
 * One overlay (an anchor or a shrink box) that the anchor engine moves. Anchor and SetLeft hold
 * the place the engine gives it, GetTop and GetRight its width and height. With a virtual screen
 * (the anchor entry) the place is read from and written to it; without one (a shrink box) the
 * window itself is measured and moved by its handle.
 */
using System;
using Platform;
using VirtualPositioning;

namespace ScreenPositioning
{
    public class WpfScreenElement : IAnchorPosition
    {
        private readonly Monitors.IMonitorPreference target;
        private readonly IVirtualPosition screen;
        private readonly IntPtr handle;
        private readonly bool keepHome;
        private int x;
        private int y;
        private int width;
        private int height;
        private int homeX;
        private int homeY;
        private volatile bool enabled = true;

        public WpfScreenElement(Monitors.IMonitorPreference target, IVirtualPosition screen, IntPtr handle, int x, int y, bool keepHome)
        {
            this.target = target;
            this.screen = screen;
            this.handle = handle;
            this.keepHome = keepHome;
            this.x = this.homeX = x;
            this.y = this.homeY = y;
            if (screen != null)
            {
                width = screen.VirtualXSize;
                height = screen.VirtualYSize;
            }
        }

        public int Anchor { get => x; set => x = value; }

        public int GetLeft() => y;

        public void SetLeft(int value) => y = value;

        public int GetTop() => width;

        public int GetRight() => height;

        /// <summary>The settings of the overlay being moved.</summary>
        public Monitors.IMonitorPreference GetTarget() => target;

        /// <summary>The overlay's window handle.</summary>
        public IntPtr GetHandle() => handle;

        /// <summary>False while the overlay is dragged: the engine leaves it alone.</summary>
        public bool IsEnabled() => enabled;

        public void SetEnabled(bool value) => enabled = value;

        /// <summary>True when the place the overlay was put at stays its home.</summary>
        public bool KeepsHome() => keepHome;

        public void SetHomeX(int value) => homeX = value;

        public void SetHomeY(int value) => homeY = value;

        /// <summary>Moves the overlay to the place held in Anchor and GetLeft.</summary>
        public void MoveToPosition()
        {
            if (screen != null)
                screen.VirtualEnsurePositionThreadSafe(x, y);
            else
                WindowNative.SetWindowPosition(handle, x, y);
        }

        public void Apply()
        {
            if (screen != null)
            {
                x = screen.VirtualX;
                y = screen.VirtualY;
                width = screen.VirtualXSize;
                height = screen.VirtualYSize;
                return;
            }
            Interop2.NativeMethods.NativeRect rect = default;
            if (!Interop2.NativeMethods.GetWindowRect(handle, ref rect))
                return;
            x = rect.Left;
            y = rect.Top;
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
        }
    }
}
