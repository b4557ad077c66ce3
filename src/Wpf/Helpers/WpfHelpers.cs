/*
 * Keeps process-wide display state and window helpers in static members. InitializeDpi reads the
 * system DPI once into DpiX and Dpi, and the conversion methods then scale between pixels and
 * device-independent units using those values relative to 96. RegisterWindowTrim hooks the Loaded
 * event of every window, so that each window's Closed event calls TrimWorkingSet, which logs any
 * failure together with a description of the closing window. ShowPopupAsync, ExecuteWithLock and
 * the tooltip setter are standalone utilities.
 */
using AppCore;
using FatalError;
using Logging;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Helpers
{
    public class WpfHelpers
    {
        /// <summary>
        /// Horizontal DPI, used for X conversions. It stays 96 until InitializeDpi runs, or if
        /// reading the DPI fails.
        /// </summary>
        public static int DpiX { get; private set; } = 96;

        /// <summary>
        /// Vertical DPI, used for Y conversions, with the same default of 96.
        /// </summary>
        public static int Dpi { get; private set; } = 96;

        /// <summary>
        /// Dpi divided by 96, so 144 DPI gives 1.5. Only LoadDpi changes it.
        /// </summary>
        private static double scaleFactor = 1.0;

        public static double GetScaleFactor()
        {
            return WpfHelpers.scaleFactor;
        }

        private static void SetScaleFactor(double value)
        {
            WpfHelpers.scaleFactor = value;
        }

        public static void InitializeDpi()
        {
            WpfHelpers.LoadDpi();
        }

        /// <summary>
        /// Failures are logged as warnings and never rethrown, so closing a window cannot fail
        /// because of this call.
        /// </summary>
        public static void TrimWorkingSet(object source, string eventName = null)
        {
            try
            {
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                Interop2.NativeMethods.EmptyWorkingSet(proc.Handle);
            }
            catch (Exception e)
            {
                string src = source == null ? "(null)" : WpfHelpers.DescribeSource(source);
                string evt = string.IsNullOrEmpty(eventName) ? "?" : eventName;
                WpfHelpers.Logger.WarnMessage($"WpfHelpers.FreeMemory: failed to trim process working set (EmptyWorkingSet). Source={src}, Event={evt}. {e}");
            }
        }

        /// <summary>
        /// Passing true for handledEventsToo makes the handler run even when a window marks Loaded
        /// as handled.
        /// </summary>
        public static void RegisterWindowTrim()
        {
            // Automatic close events to free memory
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded), true);
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            var window = sender as Window;
            if (window == null)
                return;
            if (window is FatalErrorWindow)
                return;
            // Removing before adding keeps a single Closed subscription when Loaded fires more
            // than once for the same window.
            window.Closed -= OnWindowClosed_WorkingSetTrim;
            window.Closed += OnWindowClosed_WorkingSetTrim;
        }

        private static void OnWindowClosed_WorkingSetTrim(object sender, EventArgs e)
        {
            if (sender is FatalErrorWindow)
                return;
            WpfHelpers.TrimWorkingSet(sender, "OnWindowClosed_WorkingSetTrim");
        }

        private static void LoadDpi()
        {
            try
            {
                // The DPI values come from non-public static properties of SystemParameters, read
                // by reflection, so any failure to find or cast them lands in the catch block.
                WpfHelpers.DpiX = (int)typeof(SystemParameters).GetProperty("DpiX", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);
                WpfHelpers.Dpi = (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);
                WpfHelpers.SetScaleFactor(WpfHelpers.Dpi / 96.0);
            }
            catch (Exception)
            {
                // On failure both DPI values fall back to 96, and scaleFactor keeps whatever value
                // it already had.
                WpfHelpers.Logger.ErrorAndNotify("Failed to load DPI scaling settings. Assuming DPI is 96", false);
                int defaultDpi;
                WpfHelpers.Dpi = (defaultDpi = 96);
                WpfHelpers.DpiX = defaultDpi;
            }
        }

        public static double PixelsToDips(double pixels, double dpi)
        {
            // Example: 150 pixels at 144 DPI gives 150 * (96 / 144) = 100 DIPs.
            return pixels * (96.0 / dpi);
        }

        public static double ToDipX(double pixels)
        {
            return WpfHelpers.PixelsToDips(pixels, (double)WpfHelpers.DpiX);
        }

        public static double DipsToPixelsX(double dips)
        {
            // This is the inverse of ToDipX, so 100 DIPs at a DpiX of 144 gives 150 pixels.
            return dips * ((double)WpfHelpers.DpiX / 96.0);
        }

        public static Interop2.NativeMethods.NativeRect ConvertRectToDips(Interop2.NativeMethods.NativeRect rect)
        {
            // X edges use DpiX and Y edges use Dpi. The int casts truncate, so 101 pixels at 144
            // DPI becomes 67.33 and then 67.
            return new Interop2.NativeMethods.NativeRect((int)WpfHelpers.ToDipX((double)rect.Left), (int)WpfHelpers.ToDipY((double)rect.Top), (int)WpfHelpers.ToDipX((double)rect.Right), (int)WpfHelpers.ToDipY((double)rect.Bottom));
        }

        public static double PixelsToDipsForDpi(double pixels, double dpi)
        {
            return pixels * (96.0 / dpi);
        }

        public static double ToDipY(double pixels)
        {
            return WpfHelpers.PixelsToDipsForDpi(pixels, (double)WpfHelpers.Dpi);
        }

        public static double DipsToPixelsY(double dips)
        {
            return dips * ((double)WpfHelpers.Dpi / 96.0);
        }

        public static bool HasDispatcherAccess()
        {
            return ShellApplication.GetAppInstance().Dispatcher.CheckAccess();
        }

        public static Task ShowPopupAsync<TPopup>(TPopup popup) where TPopup : Window
        {
            // The task completes when the window raises Closed. Show returns at once, so the
            // caller awaits the close instead of blocking.
            TaskCompletionSource<object> task = new TaskCompletionSource<object>();
            popup.Closed += delegate (object s, EventArgs _)
            {
                task.SetResult(null);
            };
            popup.Show();
            return task.Task;
        }

        public static void SetLongToolTipDuration(DependencyObject element)
        {
            // The value is in milliseconds, so tooltips stay visible for 60 seconds.
            ToolTipService.SetShowDuration(element, 60000);
        }

        public static void ExecuteWithLock(object lockObj, Action action, int lockWaitTimeMs = 5000, bool anyway = true)
        {
            // Waits up to lockWaitTimeMs, which is 5 seconds by default. The finally block
            // releases the lock even if the action throws.
            if (Monitor.TryEnter(lockObj, lockWaitTimeMs))
            {
                try
                {
                    action.Invoke();
                    return;
                }
                finally
                {
                    Monitor.Exit(lockObj);
                }
            }
            WpfHelpers.Logger.ErrorAndNotify("Failed to enter lock", false);
            // When anyway is true, the action runs without holding the lock. Otherwise the caller
            // gets an exception that names the action's method.
            if (anyway)
            {
                WpfHelpers.Logger.Info("Executing the action " + ((action != null) ? action.Method.Name : null) + " anyway");
                action.Invoke();
                return;
            }
            throw new Exception("Failed to enter lock for " + ((action != null) ? action.Method.Name : null));
        }

        internal static string DescribeSource(object source)
        {
            if (source == null)
                return "(null)";

            // Provide more context for Window sources.
            if (source is Window w)
            {
                // Line breaks in the title are replaced with spaces so the log entry stays on one
                // line.
                string title = (w.Title ?? "").Replace("\r", " ").Replace("\n", " ");
                return source.GetType().Name + $", Title={title}, Name={w.Name}";
            }

            // Sources that are not windows are described by their full type name only.
            return source.GetType().FullName ?? "(unknown)";
        }

        private static readonly AppLogger Logger = new AppLogger("BNFLG");
    }
}
