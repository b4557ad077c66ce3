using System;
using System.Runtime.InteropServices;
using BriroTix.Win32PInvoke;

namespace BriroTix
{
    /// <summary>
    /// A snapshot of one monitor, read once at construction. A configuration change needs a new
    /// instance.
    /// </summary>
    public class MonitorItem
    {
        public CottonAPI.MONITORINFOEX Info { get; private set; }
        public CottonAPI.DEVMODE DevMode { get; private set; }
        public double ScalingFactorX { get; private set; }
        public double ScalingFactorY { get; private set; }
        public IntPtr Hwnd => _systemMonitorHwnd;
        readonly Logger _log = new Logger("FGA1F");
        IntPtr _systemMonitorHwnd = IntPtr.Zero;

        public MonitorItem(IntPtr hwnd)
        {
            _log.Info(string.Format("Loading monitor {0}", hwnd));

            SetHwnd(hwnd);
            LoadData();

            _log.Info(string.Format("Monitor loaded: {0}", this));
        }

        /// <summary>
        /// Gather the rest of the needed data
        /// </summary>
        void LoadData()
        {
            Info = new CottonAPI.MONITORINFOEX();
            CottonAPI.GetMonitorInfo(Hwnd, Info);

            // dmSize must hold the struct size before EnumDisplaySettings, and -1 reads the
            // current mode. Its pixel width feeds the scaling factors: a 3840-pixel mode over a
            // 2560-wide rcMonitor gives ScalingFactorX 1.5. Because the division is done in
            // double, a zero width gives infinity or NaN instead of throwing.
            CottonAPI.DEVMODE devMode = new CottonAPI.DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(CottonAPI.DEVMODE)) };
            CottonAPI.EnumDisplaySettings(Info.szDevice, -1, ref devMode);
            DevMode = devMode;

            // Need devMode for this
            ScalingFactorX = (double)DevMode.dmPelsWidth / (Info.rcMonitor.Right - Info.rcMonitor.Left);
            ScalingFactorY = (double)(Info.rcMonitor.Right - Info.rcMonitor.Left) / DevMode.dmPelsWidth;
        }

        public override string ToString()
        {
            return string.Format("[Handle: {0} X: {1}, Y: {2}, W: {3}, H: {4}, rcMonitor: {5},{6},{7},{8}]", _systemMonitorHwnd, DevMode.dmPositionX, DevMode.dmPositionY, DevMode.dmPelsWidth, DevMode.dmPelsHeight, Info?.rcMonitor.Left, Info?.rcMonitor.Top, Info?.rcMonitor.Right, Info?.rcMonitor.Bottom);
        }

        private void SetHwnd(IntPtr hwnd)
        {
            _systemMonitorHwnd = hwnd;
        }
    }
}
