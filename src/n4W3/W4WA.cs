using System;
using System.Windows;
using System.Windows.Controls;

namespace n4W3 {
    /// <summary>
    /// Provides static methods for handling DPI scaling and conversions on displays that are not 96 DPI.
    /// </summary>
    public class W4WA {
        /// <summary>
        /// Gets the current horizontal DPI value of the system.
        /// </summary>
        public static int DpiX { get; private set; } = 96;

        /// <summary>
        /// Gets the current DPI value of the system.
        /// </summary>
        public static int Dpi { get; private set; } = 96;

        /// <summary>
        /// Gets the scaling factor for DPI, based on a base of 96 DPI.
        /// </summary>
        public static double o4Ws() {
            return scaleFactor;
        }
        // 96 DPI = 100% scaling
        // 120 DPI = 125% scaling
        // 144 DPI = 150% scaling
        // 168 DPI = 175% scaling
        // 192 DPI = 200% scaling

        private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("BNFLG");
        private static double scaleFactor = 1;


        /// <summary>
        /// Retrieves information about the system display's DPI settings.
        /// </summary>
        public static void J4WN() {
            // Both private SystemParameters properties are read by reflection, so a missing
            // property or a non-int value ends in the catch. scaleFactor is assigned only after
            // both reads succeed, so on failure it keeps its previous value.
            try {
                // https://stackoverflow.com/a/49949388
                DpiX = (int)typeof(SystemParameters)
                            .GetProperty("DpiX", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                            .GetValue(null, null);
                Dpi = (int)typeof(SystemParameters)
                                   .GetProperty("Dpi", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                                   .GetValue(null, null);
                // Example: Dpi 144 gives a factor of 1.5.
                scaleFactor = Dpi / 96.0;
            } catch (Exception) {
                Log.r43X($"Failed to load DPI scaling settings. Assuming DPI is 96", false);
                DpiX = Dpi = 96;
            }
        }

        /// <summary>
        /// Converts unscaled device-dependent pixel (considering a horizontal DPI of 96) to a device independent one (in WPF pixels).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <param name="pDpi">The horizontal DPI of the current device.</param>
        /// <returns>The length in WPF pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double O4Wa(double pixel, double pDpi) {
            // Example: 150 physical pixels at 144 DPI give 100 WPF pixels. A pDpi of zero gives
            // Infinity or NaN rather than an exception.
            return pixel * (96.0 / pDpi);
        }

        /// <summary>
        /// Converts unscaled device-dependent pixel (considering a horizontal DPI of 96) to a device independent one (in WPF pixels).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <returns>The length in WPF pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double J4WS(double pixel) {
            return O4Wa(pixel, DpiX);
        }

        /// <summary>
        /// Converts unscaled device-dependent pixel (considering a horizontal DPI of 96) to a device independent one (in WPF pixels).
        /// </summary>
        /// <param name="r">The rectangle to modify.</param>
        /// <returns>The new rectangle in WPF pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static B4WF.a4WH.c4pO s4W5(B4WF.a4WH.c4pO r) {
            // Left and Right are scaled by DpiX, Top and Bottom by Dpi. The int casts truncate
            // toward zero, so 101 pixels at 120 DPI (80.8) become 80.
            return new B4WF.a4WH.c4pO((int)J4WS(r.Left), (int)B4WP(r.Top), (int)J4WS(r.Right), (int)B4WP(r.Bottom));
        }

        /// <summary>
        /// Converts a device-independent pixel (WPF pixel) to a physical one (considering a horizontal DPI of 96).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <returns>The length in physical pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double p4Wp(double pixel) {
            // This is the inverse of J4WS. Example: 100 WPF pixels at 120 DPI give 125 physical
            // pixels.
            return pixel * (DpiX / 96.0);
        }

        /// <summary>
        /// Converts unscaled device-dependent pixel (considering a vertical DPI of 96) to a device independent one (in WPF pixels).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <param name="pDpi">The vertical DPI of the current device.</param>
        /// <returns>The length in WPF pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double s4W7(double pixel, double pDpi) {
            return pixel * (96.0 / pDpi);
        }

        /// <summary>
        /// Converts unscaled device-dependent pixel (considering a vertical DPI of 96) to a device independent one (in WPF pixels).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <returns>The length in WPF pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double B4WP(double pixel) {
            return s4W7(pixel, Dpi);
        }

        /// <summary>
        /// Converts a device-independent pixel (WPF pixel) to a physical one (considering a vertical DPI of 96).
        /// </summary>
        /// <param name="pixel">The pixel to modify.</param>
        /// <returns>The length in physical pixels.</returns>
        /// <remarks>Device-dependent pixel = physical pixel</remarks>
        public static double a4Wx(double pixel) {
            // This is the inverse of B4WP and uses the vertical Dpi, not DpiX.
            return pixel * (Dpi / 96.0);
        }

        /// <summary>
        /// Returns true only on the thread that owns the dispatcher of the object returned by
        /// S3.YA.J4W().
        /// </summary>
        public static bool M4W0() {
            return S3.YA.J4W().Dispatcher.CheckAccess();
        }

        public static System.Threading.Tasks.Task ShowPopupAsync<TPopup>(TPopup popup) where TPopup : Window {
            // .NET Framework 4.8 has only the generic TaskCompletionSource, so object is used with
            // a null result.
            var task = new System.Threading.Tasks.TaskCompletionSource<object>();

            // The handler is attached before Show so the close can't be missed. The task completes
            // only on Closed and never faults or cancels.
            popup.Closed += (s, a) => task.SetResult(null);
            popup.Show();

            return task.Task;
        }

        public static void I4WG(DependencyObject obj) {
            // The duration is in milliseconds, so 60_000 keeps the tooltip open for one minute.
            ToolTipService.SetShowDuration(obj, 60_000);
        }

        /// <summary>
        /// Attempts to enter a lock on the specified object within the given timeout.
        /// If successful, executes the provided action while holding the lock.
        /// Can throw an exception if the lock cannot be entered or execute the action anyway.
        /// </summary>
        /// <param name="obj">The object on which to acquire the lock.</param>
        /// <param name="action">The action to execute while holding the lock.</param>
        /// <param name="timeoutMs">Timeout in ms.</param>
        /// <param name="executeAnyway">
        /// <c>true</c> to execute the action anyway if the lock cannot be entered within the timeout;
        /// <c>false</c> to throw an exception.
        /// </param>
        public static void l4WD(object obj, Action action, int timeoutMs = 5000, bool executeAnyway = true) {
            // A timeoutMs of -1 waits forever and 0 tries once. A null obj throws before any wait.
            if (System.Threading.Monitor.TryEnter(obj, timeoutMs)) {
                try {
                    action();
                } finally {
                    // The exit is in finally, so the lock is released even when the action throws.
                    System.Threading.Monitor.Exit(obj);
                }
            } else {
                Log.r43X("Failed to enter lock", false);
                if (executeAnyway) {
                    Log.Info("Executing the action " + action?.Method?.Name + " anyway");
                    // This runs without the lock, so it can overlap with whichever thread holds
                    // it.
                    action();
                } else {
                    throw new Exception("Failed to enter lock for " + action?.Method?.Name);
                }
            }
        }
    }
}
