using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using BriroTix.Win32PInvoke;

namespace BriroTix
{
    //======================================================================
    /// <summary>
    /// Handles monitor listing and info.
    /// </summary>
    public static class CottonMonitors
    {
        #region Fields

        /// <summary>OS message handler for monitoring display configuration changes.</summary>
        static Window _messageWindow;

        static readonly Logger _log = new Logger("MYYJ4");

        /// <summary>A per-handle monitor info struct for fast info look-ups.</summary>
        static readonly Dictionary<IntPtr, MonitorItem> _monitorItems = new Dictionary<IntPtr, MonitorItem>();

        #endregion

        #region Config

        /// <summary>
        /// This is the monitor holding the point (0,0), which Windows places at the primary
        /// monitor's origin. When a lookup fails, PrimaryMonitorItem keeps its previous value.
        /// </summary>
        public static IntPtr PrimaryMonitor { get; private set; }

        public static MonitorItem PrimaryMonitorItem { get; private set; }

        /// <summary>Load the monitors and start monitoring display configuration changes.</summary>
        public static void Initialize()
        {
            LoadMonitors();
            AddConfigurationMonitor();
        }

        /// <summary>Add a message hook to detect monitor changes.</summary>
        private static void AddConfigurationMonitor()
        {
            // EnsureHandle creates the handle without showing the window, which is enough to
            // receive the WM_DISPLAYCHANGE broadcast. The static field keeps the window alive for
            // as long as the hook exists.
            _messageWindow = new Window();

            var source = HwndSource.FromHwnd(new WindowInteropHelper(_messageWindow).EnsureHandle());
            source?.AddHook(OnMonitorConfigChange);
        }

        /// <summary>Get all monitors and the primary monitor.</summary>
        private static void LoadMonitors()
        {
            // The list must be cleared first because OnMonitorFound uses Add, which throws on a
            // handle already present.
            _monitorItems.Clear();
            CottonAPI.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, OnMonitorFound, 0);

            CottonAPI.POINT point = new CottonAPI.POINT(0, 0);
            PrimaryMonitor = CottonAPI.MonitorFromPoint(point, CottonAPI.MonitorDefaultTo.PRIMARY);
            if (PrimaryMonitor == IntPtr.Zero)
            {
                _log.Warn("No primaryMonitorHwnd returned from Win32Native.MonitorFromPoint");
                return;
            }
            MonitorItem monitorItem = GetMonitorItem(PrimaryMonitor);
            if (monitorItem == null)
            {
                _log.Error("No primaryMonitorItem returned from GetMonitorItem. this should not happen", false);
                return;
            }
            PrimaryMonitorItem = monitorItem;
        }

        /// <summary>Handle message loop events.</summary>
        private static IntPtr OnMonitorConfigChange(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_DISPLAYCHANGE = 0x007E;
            if (msg != WM_DISPLAYCHANGE)
            {
                // Returning zero without setting handled leaves every message to the default
                // processing.
                return IntPtr.Zero;
            }

            _log.Info("Detected monitor configuration change");
            UpdateMonitors();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Update the monitor information (useful if the display configuration changes, such as when
        /// connecting an external display).
        /// </summary>
        private static void UpdateMonitors()
        {
            LoadMonitors();
            // Core is told only after the reload, so it sees the new monitor list.
            Core.OnScreenConfigChange();
        }

        public static MonitorItem GetMonitorItem(IntPtr hMonitor)
        {
            // Returns null for an unknown handle, such as one from before a configuration change.
            if (!_monitorItems.TryGetValue(hMonitor, out MonitorItem value))
            {
                return null;
            }
            return value;
        }

        private static bool OnMonitorFound(IntPtr hMonitor, IntPtr hdc, ref BriroTix.DataUnits.Rect rect, int d)
        {
            _log.Info(string.Format("Adding monitor {0}", hMonitor));
            var monitorItem = new MonitorItem(hMonitor);
            _monitorItems.Add(hMonitor, monitorItem);
            // Returning true continues the enumeration to the next monitor.
            return true;
        }
    #endregion
    }
}
