/*
 * Caches facts about one process. The id and names are copied at construction; accessibility and
 * the icon are looked up on first request and then reused for the item's lifetime.
 * ProcessItemCache creates and shares these items, and Windows holds the managed windows attached
 * to the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Logging;
using Platform;
using WindowManagement;

namespace ProcessTracking
{
	/// <summary>
	/// this represents a process item.
	/// </summary>
	public class ProcessItem
	{
		private readonly AppLogger _log = new("1OK7S");

		private readonly Process _process;
		private readonly int _processId;
		private readonly string _processName;
		private readonly string _executableName;
		private bool? _isAccessible;
		private Icon? _processIcon;
		private bool _tryGotProcesIcon;

		public ProcessItem(Process process)
		{
			_process = process;
			_processId = process.Id;
			_processName = process.ProcessName;
			_executableName = process.ProcessName + ".exe";
		}

		#region Props

		public Process GetProcess() => _process;

		public int GetProcessId() => _processId;

		public string GetProcessName() => _processName;

		public string GetExecutableName() => _executableName;

		public bool IsAccessible()
		{
			if (!_isAccessible.HasValue)
			{
				// Evaluated only once; a false result is cached as well, so an item never becomes
				// accessible later.
				_isAccessible = WindowNative.ProcessExists(GetProcessId());
			}
			return _isAccessible.Value;
		}

		/// <remarks>
		/// PERF: Caching will be useful for every reactivation of a process continuously.
		/// </remarks>
		public Icon? GetIcon()
		{
			if (!_tryGotProcesIcon)
			{
				try
				{
					_processIcon = WindowNative.GetProcessIcon(GetProcess().Id);
				}
				catch (Exception e)
				{
					_log.WarnMessage($"Failed to get process icon for ${GetExecutableName()}. {e}");
				}
				// Set even after a failure, so a missing icon is not retried and GetIcon keeps
				// returning null.
				_tryGotProcesIcon = true;
			}
			return _processIcon;
		}

		public List<ManagedWindow> Windows { get; set; } = new();

		#endregion Props
	}
}
