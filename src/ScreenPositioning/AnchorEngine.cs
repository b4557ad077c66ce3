/*
 * Base of the auto-move engines (ElementPositioner, CaptureAnchorEngine) that WindowManager holds:
 * overlays join as moving elements, other windows as fixed obstacles.
 */
using System;

namespace ScreenPositioning
{
    public abstract class AnchorEngine : IDisposable
    {
        public abstract bool IsRunning();

        /// <summary>The mover thread is alive, even while suspended or with nothing to move.</summary>
        public abstract bool IsThreadAlive();

        public abstract void Suspend();

        public abstract void Resume();

        public abstract void Stop();

        public abstract WpfScreenElement AddElement(Monitors.IMonitorPreference target, VirtualPositioning.IVirtualPosition screen, IntPtr handle, int x, int y);

        public abstract void AddElement(WpfScreenElement element);

        public abstract void RemoveElement(Monitors.IMonitorPreference target);

        public abstract void AddStaticElement(IntPtr handle);

        public abstract void RemoveStaticElement(IntPtr handle);

        public abstract void HandleWindow(WindowManagement.ManagedWindow window);

        public abstract void Reset();

        public abstract void Dispose();
    }
}
