using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BriroTix
{
    /// <summary>
    /// Items are keyed by process id and stay cached until RemoveProcessItem. An id reused by a new
    /// process maps to the existing entry until it is removed.
    /// </summary>
    public static class ProcessMonitor
    {
        /// <summary>Cache of process items.</summary>
        static readonly Dictionary<int, ProcessItem> _processItems = new Dictionary<int, ProcessItem>();

        static readonly Logger _log = new Logger("29VVX");

        /// <summary>Get process item by process.</summary>
        public static ProcessItem GetProcessItem(Process process)
        {
            // Any failure, such as reading Id of a process that has exited, is logged and yields
            // null, so callers must handle null.
            try
            {
                if (_processItems.ContainsKey(process.Id))
                    return _processItems[process.Id];

                var pi = new ProcessItem(process);
                _processItems.Add(process.Id, pi);
                return pi;
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Failed to get process item. {0}", ex), false);
                return null;
            }
        }

        /// <summary>Get process information by window handle.</summary>
        public static ProcessItem GetProcessItemByHwnd(IntPtr hwnd)
        {
            try
            {
                // GetProcessItem catches its own errors, so this catch covers failures in finding
                // the process for the handle.
                return GetProcessItem(Win32Helpers.GetProcessFromWindowHandle(hwnd));
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Failed to get process item by hwnd. {0}", ex), false);
                return null;
            }
        }

        /// <summary>Remove a process item from the cache.</summary>
        public static void RemoveProcessItem(ProcessItem info)
        {
            if (_processItems.ContainsKey(info.ProcessId()))
                _processItems.Remove(info.ProcessId());
        }
    }
}
