/*
 * Marks one window as captured for the capture-based auto-move: while capturing, the monitor
 * mapper draws the window's own image (taken even when covered) over its monitor's screenshot.
 */
namespace Capture
{
    public class WindowCapture
    {
        private readonly WindowManagement.ManagedWindow window;
        private bool capturing;

        public WindowCapture(WindowManagement.ManagedWindow window)
        {
            this.window = window;
        }

        public WindowManagement.ManagedWindow GetWindow() => window;

        public bool IsCapturing() => capturing;

        public void Start() => capturing = true;

        public void Stop() => capturing = false;
    }
}
