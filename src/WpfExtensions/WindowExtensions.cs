/*
 * Extension methods for WPF popups, windows and controls. They find the native handle behind an
 * open popup and move it in screen pixels, toggle visibility only on change, await a window's
 * closing, judge foreground brightness, briefly force software rendering, and grey out controls.
 * DisableControl and EnableControl share one static brush, so every re-enabled control gets the
 * foreground captured from the first control that was disabled.
 */
using Interop2;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WpfExtensions
{
	public static class WindowExtensions
	{
		private static Brush originalForeground;

		/// <summary>
		/// Returns IntPtr.Zero when the popup is closed or no presentation source is found. This
		/// reads the source of the popup's Child, as GetPopupChildHandle and MovePopup
		/// also do.
		/// </summary>
		public static IntPtr GetPopupHandle(this Popup popup)
		{
			if (!popup.IsOpen)
			{
				return IntPtr.Zero;
			}
			return ((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(popup.Child))?.Handle ?? IntPtr.Zero;
		}

		public static IntPtr GetPopupChildHandle(this Popup popup)
		{
			if (!popup.IsOpen)
			{
				return IntPtr.Zero;
			}
			return ((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(popup.Child))?.Handle ?? IntPtr.Zero;
		}

		public static void MovePopup(this Popup popup, IntPtr relativeTo, double left, double top, bool topMost = false)
		{
			if (!popup.IsOpen)
			{
				return;
			}
			System.IntPtr? handle = ((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(popup.Child))?.Handle;
			if (!handle.HasValue)
			{
				throw new Exception("Unable to move popup");
			}
			// left and top are device-independent units and are converted to pixels. ClientToScreen then
			// updates point using relativeTo before the move. A closed popup is ignored, but an
			// open one whose Child has no source throws.
			int x = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsX(left);
			int y = (int)Wpf.Helpers.WpfHelpers.DipsToPixelsY(top);
			NativeMethods.NativePoint point = new NativeMethods.NativePoint(x, y);
			NativeMethods.ClientToScreen(relativeTo, ref point);
			if (topMost)
			{
				NativeMethods.SetWindowPos(handle.Value, new IntPtr(-1), point.X, point.Y, 0, 0, 17u);
			}
			else
			{
				Platform.WindowNative.SetWindowPosition(handle.Value, point.X, point.Y);
			}
		}

		public static void SetVisibility(this UIElement element, Visibility visibility)
		{
			if (element.Visibility != visibility)
			{
				element.Visibility = visibility;
			}
		}

		public static void SetVisible(this UIElement element, bool visible)
		{
			// false maps to Collapsed rather than Hidden, so the element gives up its layout
			// space.
			SetVisibility(element, visible ? Visibility.Visible : Visibility.Collapsed);
		}

		public static async Task ShowWindowAsync(this Window window)
		{
			window.Show();
			await WaitForCloseAsync(window);
		}

		public static async Task WaitForCloseAsync(this Window window)
		{
			// Completes as soon as Closing is raised, even if the close is then cancelled. If the
			// window has already closed when this is called, the task never completes.
			TaskCompletionSource<object> closeCompletion = new TaskCompletionSource<object>();
			window.Closing += (sender, args) => closeCompletion.TrySetResult(null);
			await closeCompletion.Task;
		}

		public static bool HasLightForeground(this Window window)
		{
			System.Windows.Media.SolidColorBrush solidColorBrush = (System.Windows.Media.SolidColorBrush)window.Foreground;
			// The weighted sum runs from 0 to 2040. White gives 2040 and counts as light, while
			// grey 128,128,128 gives exactly 1024 and counts as dark. Foreground must be a
			// SolidColorBrush or the cast throws.
			return 5 * solidColorBrush.Color.G + 2 * solidColorBrush.Color.R + solidColorBrush.Color.B > 1024;
		}

		public static void DisableHardwareRendering(this Window window)
		{
			if (System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly)
			{
				return;
			}
			// This switch applies to the whole process. The reset to Default is queued at
			// ApplicationIdle, so software rendering lasts only until the dispatcher goes idle. No
			// reset is queued when the mode was already SoftwareOnly.
			System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
			window.Dispatcher.InvokeAsync(() => System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		public static void DisableControl(this System.Windows.Controls.Control control)
		{
			if (control.IsEnabled)
			{
				if (originalForeground == null)
				{
					originalForeground = control.Foreground;
				}
				control.Foreground = Brushes.Gray;
				control.IsEnabled = false;
			}
		}

		public static void EnableControl(this System.Windows.Controls.Control control)
		{
			if (!control.IsEnabled)
			{
				if (originalForeground != null)
				{
					control.Foreground = originalForeground;
				}
				control.IsEnabled = true;
			}
		}
	}
}
