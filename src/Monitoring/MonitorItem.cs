/*
 * Wraps one monitor handle: the constructor reads the monitor's rcMonitor bounds with
 * GetMonitorInfo, then its display settings with EnumDisplaySettings, which is keyed by the device
 * name from that first call. From the two results it derives a horizontal scale and its inverse.
 * All values are read once in Init and never refreshed, so after a display change a new item is
 * needed.
 */
using System;
using System.Runtime.InteropServices;
using Interop2;
using Logging;

namespace Monitoring
{
	public class MonitorItem
	{
		private readonly AppLogger _log = new("FGA1F");

		/// <summary>
		/// (GetMonitorInfo) Should never be <see cref="IntPtr.Zero"/>.
		/// </summary>
		private IntPtr _handle = IntPtr.Zero;

		private NativeMethods.MonitorInfoEx _monitorInfoEx;
		private double _widthScale;
		private double _inverseWidthScale;

		public IntPtr GetHandle() => _handle;

		/// <summary>
		/// The bounds of the display screen.
		/// </summary>
		public NativeMethods.MonitorInfo? Info { get; private set; }

		public NativeMethods.MonitorInfoEx GetMonitorInfoEx() => _monitorInfoEx;

		public double GetWidthScale() => _widthScale;

		/// <summary>GetWidthScale under the name the crop box calls.</summary>
		public double ScaleFactor() => _widthScale;

		public double GetInverseWidthScale() => _inverseWidthScale;

		public MonitorItem(IntPtr handle)
		{
			_log.Info($"Loading monitor {handle}");

			_handle = handle;

			Init();

			_log.Info($"Monitor loaded: {this}");
		}

		private void Init()
		{
			Info = new NativeMethods.MonitorInfo();
			NativeMethods.GetMonitorInfo(GetHandle(), Info);

			var monitorInfoEx = new NativeMethods.MonitorInfoEx
			{
				Size = (short)Marshal.SizeOf(typeof(NativeMethods.MonitorInfoEx))
			};
			NativeMethods.EnumDisplaySettings(Info.Device, -1, ref monitorInfoEx);
			_monitorInfoEx = monitorInfoEx;

			// The scale is the settings width divided by the rcMonitor width, for example 2880 /
			// 1920 = 1.5, and the inverse is 1920 / 2880 ≈ 0.667. Because this is double division,
			// a zero width gives Infinity or NaN rather than an exception.
			_widthScale = (double)GetMonitorInfoEx().Width / (Info.Monitor.Right - Info.Monitor.Left);

			_inverseWidthScale = (double)(Info.Monitor.Right - Info.Monitor.Left) / GetMonitorInfoEx().Width;
		}

		public override string ToString() => $"[Handle: {GetHandle()} X: {GetMonitorInfoEx().PositionX}, Y: {GetMonitorInfoEx().PositionY}, W: {GetMonitorInfoEx().Width}, H: {GetMonitorInfoEx().Height}, rcMonitor: {Info?.Monitor.Left},{Info?.Monitor.Top},{Info?.Monitor.Right},{Info?.Monitor.Bottom}]";
	}
}
