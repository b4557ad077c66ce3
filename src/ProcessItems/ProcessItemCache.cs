/*
 * Shares one ProcessItem per process id, so each item's cached icon and accessibility are reused
 * across lookups. Failures are logged and reported as null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Logging;
using Platform;
using ProcessTracking;

namespace ProcessItems
{
	public static class ProcessItemCache
	{
		private static readonly AppLogger _log = new("29VVX");

		/// <summary>
		/// Dict of existed processes, keyed by process id.
		/// </summary>
		private static readonly Dictionary<int, ProcessItem> _Processes = new();

		public static ProcessItem? GetOrAddProcessItem(Process process)
		{
			try
			{
				// Keyed only by id: a later process that reuses an id is given the earlier item
				// until RemoveProcessItem drops it.
				if (_Processes.ContainsKey(process.Id))
				{
					return _Processes[process.Id];
				}
				var processItem = new ProcessItem(process);
				_Processes.Add(process.Id, processItem);
				return processItem;
			}
			catch (Exception e)
			{
				_log.ErrorAndNotify($"Failed to get process item. {e}", false);
				return null;
			}
		}

		public static ProcessItem? GetProcessItemByHandle(IntPtr hWnd)
		{
			try
			{
				// Errors from resolving the window's process are caught here; GetOrAddProcessItem
				// catches its own.
				var process = WindowNative.GetProcessFromWindow(hWnd);
				return GetOrAddProcessItem(process);
			}
			catch (Exception e)
			{
				_log.ErrorAndNotify($"Failed to get process item by hwnd. {e}", false);
				return null;
			}
		}

		public static void RemoveProcessItem(ProcessItem processItem)
		{
			if (_Processes.ContainsKey(processItem.GetProcessId()))
			{
				_Processes.Remove(processItem.GetProcessId());
			}
		}
	}
}
