using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using B4WF;
using TCU;
using x4Aw;
using y4eq;

namespace pCz;

/// <summary>
///     Find and manage monitors with a singleton instance
/// </summary>
public static class jCk
{
    /// <summary>
    ///     MONITOR_DEFAULTTOPRIMARY flag
    /// </summary>
    private const uint MonitorDefaultToPrimary = 1u;

    /// <summary>
    ///     Logger to write to the log file
    /// </summary>
    private static readonly R4AV Logger = new R4AV("MYYJ4");

    /// <summary>
    ///     Gets the handle of the primary monitor
    /// </summary>
    public static nint rvT()
    {
        return primaryMonitorHandle;
    }

    /// <summary>
    ///     Sets the handle of the primary monitor
    /// </summary>
    private static void SetPrimaryMonitorHandle(nint value)
    {
        primaryMonitorHandle = value;
    }

    /// <summary>
    ///     Gets the item for the primary monitor
    /// </summary>
    public static wCM EvZ()
    {
        return primaryMonitor;
    }

    /// <summary>
    ///     Sets the item for the primary monitor
    /// </summary>
    private static void SetPrimaryMonitor(wCM value)
    {
        primaryMonitor = value;
    }

    /// <summary>
    ///     Gets the monitor items with the decimal scaling info
    /// </summary>
    private static readonly Dictionary<nint, wCM> monitors = new Dictionary<nint, wCM>();

    /// <summary>
    ///     Cached callback used to enumerate the monitors
    /// </summary>
    private static a4WH.J45z monitorEnumCallback;

    /// <summary>
    ///     The handle of the primary monitor
    /// </summary>
    private static nint primaryMonitorHandle;

    /// <summary>
    ///     The item for the primary monitor
    /// </summary>
    private static wCM primaryMonitor;

    /// <summary>
    ///     Invisible window to listen for display change messages
    /// </summary>
    private static Window messageWindow;

    /// <summary>
    ///     Starts the instance
    /// </summary>
    public static void LvX()
    {
        // Monitors are loaded before the message window exists, so no change message can arrive
        // before the first load.
        LoadMonitors();
        CreateMessageWindow();
    }

    /// <summary>
    ///     Create a window to track when the visual display changes
    /// </summary>
    private static void CreateMessageWindow()
    {
        messageWindow = new Window();
        var window = messageWindow;
        var windowInteropHelper = new WindowInteropHelper(window);
        // EnsureHandle creates the native window without showing it, so it can receive broadcast
        // messages while staying invisible.
        var handle = windowInteropHelper.EnsureHandle();
        HwndSource.FromHwnd(handle)?.AddHook(WndProc);
    }

    /// <summary>
    ///     Gets the information on each monitor
    /// </summary>
    private static void LoadMonitors()
    {
        // The dictionary is rebuilt from scratch on every load, dropping monitors that are gone.
        monitors.Clear();
        // The delegate is kept in a static field so the one handed to native code stays referenced
        // and is reused across reloads.
        var callback = monitorEnumCallback ??= AddMonitor;

        a4WH.E4a5(IntPtr.Zero, IntPtr.Zero, callback, 0);

        // Point (0, 0) is the primary monitor's top-left in screen coordinates, and the flag falls
        // back to the primary monitor if the point is off screen.
        SetPrimaryMonitorHandle(a4WH.Y4Wh(new a4WH.Y45p(0, 0), (a4WH.p455)MonitorDefaultToPrimary));
        if (rvT() == IntPtr.Zero)
        {
            Logger.f43Y("No primaryMonitorHwnd returned from Win32Native.MonitorFromPoint");
            // On either early return, the earlier primary entry is left as it was.
            return;
        }

        var m = Mvl(rvT());
        if (m == null)
        {
            Logger.r43X("No primaryMonitorItem returned from GetMonitorItem. this should not happen", false);
            return;
        }

        SetPrimaryMonitor(m);
    }

    /// <summary>
    ///     Adds a monitor found during the enumeration
    /// </summary>
    private static bool AddMonitor(nint hMonitor, nint hdc, ref BriroTix.DataUnits.Rect rect, int data)
    {
        Logger.Info($"Adding monitor {hMonitor}");
        var wcm = new wCM(hMonitor);
        // Add throws on a handle seen twice in one pass; the Clear at the start of each load keeps
        // reloads from hitting this.
        monitors.Add(hMonitor, wcm);
        return true;
    }

    /// <summary>
    ///     Monitor display setting changed, reload the monitor info.
    /// </summary>
    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only message 126 triggers a reload. handled is never set, so every message still gets
        // default processing.
        if (msg != 126)
            return IntPtr.Zero;
        Logger.Info("Detected monitor configuration change");
        OnDisplayChanged();
        return IntPtr.Zero;
    }

    /// <summary>
    ///     Reloads the monitor info
    /// </summary>
    private static void OnDisplayChanged()
    {
        // Reloading first means Mvl already returns the new entries when j4ek runs.
        LoadMonitors();
        d4ee.j4ek();
    }

    /// <summary>
    ///     Gets a monitor item for the specified monitor handle
    /// </summary>
    /// <param name="monitorHandle">Monitor handle</param>
    public static wCM Mvl(nint monitorHandle)
    {
        // Returns null for a handle not seen in the latest enumeration, including one from before
        // a display change.
        if (!monitors.TryGetValue(monitorHandle, out var wcm))
            return null;
        return wcm;
    }
}
