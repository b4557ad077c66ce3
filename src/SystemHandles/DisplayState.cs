/*
 * Samples the mouse pointer and finds the top-level window under it. Refresh must run before the
 * getters: it rereads the pointer and clears the cached window handle. GetResolvedHandle then
 * computes that handle lazily, once per sample, while the Compute methods query anew on every
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using WindowManagement;
using Interop2;
using Platform;

namespace SystemHandles
{
	public class DisplayState
	{
		private const int NoCursorId = 32648;
		private const uint ImageCursor = 2u;
		private const uint LoadShared = 0x8000u;
		private const uint AncestorRoot = 2u;

		private bool _isActive;
		private NativeMethods.WindowPlacement2 _cursorInfo;
		private IntPtr? _cachedHandle;
		private IntPtr? _resolvedHandle;
		private readonly int _cursorInfoSize = Marshal.SizeOf(typeof(NativeMethods.WindowPlacement2));

		public bool IsActive() => _isActive;

		public void SetActive(bool value)
		{
			_isActive = value;
		}

		public NativeMethods.NativePoint GetPoint() => _cursorInfo.Position;

		public IntPtr GetWindowHandle() => _cursorInfo.Handle;

		public IntPtr GetCachedHandle() => LoadSharedCursor(ref _cachedHandle, NoCursorId);

		public void Refresh()
		{
			if (IsActive())
			{
				// The size field must be set before each GetCursorInfo call. When inactive, only
				// the position is refreshed, and the Handle field keeps whatever the last active
				// refresh stored.
				_cursorInfo.Size = _cursorInfoSize;
				NativeMethods.GetCursorInfo(ref _cursorInfo);
			}
			else
			{
				NativeMethods.GetCursorPos(out _cursorInfo.Position);
			}
			_resolvedHandle = null;
		}

		public IntPtr ComputeResolvedHandle()
		{
			// GetAncestor with the root flag lifts a child control under the pointer to its
			// top-level window.
			return NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(_cursorInfo.Position), AncestorRoot);
		}

		public IntPtr GetResolvedHandle()
		{
			if (!_resolvedHandle.HasValue)
			{
				_resolvedHandle = ComputeResolvedHandle();
			}
			return _resolvedHandle ?? IntPtr.Zero;
		}

		public IntPtr GetResolvedAncestor()
		{
			return WindowManager.GetMappedParent(GetResolvedHandle());
		}

		public IntPtr GetComputedAncestor()
		{
			return WindowManager.GetMappedParent(ComputeResolvedHandle());
		}

		public IntPtr GetWindowUnderCursor() => GetComputedAncestor();

		public IntPtr GetHoveredWindow() => GetComputedAncestor();

		private IntPtr LoadSharedCursor(ref IntPtr? handle, int cursorId)
		{
			if (!handle.HasValue)
			{
				// Loaded shared and cached on first use; a zero result is cached too, so a failed
				// load is not retried.
				handle = NativeMethods.LoadImage(IntPtr.Zero, new IntPtr(cursorId), ImageCursor, 0, 0, LoadShared);
			}
			return handle.Value;
		}

		public static bool IsPrimaryButtonSwapped()
		{
			return WindowNative.HasHighStateBits(SystemParameters.SwapButtons ? 2 : 1);
		}
	}
}
