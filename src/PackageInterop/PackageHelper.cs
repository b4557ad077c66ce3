/*
 * Answers questions about app packages: whether this process has package identity, its package
 * version, and the logo icon of the packaged app hosted in a window. For the icon, it finds the
 * first child window owned by a different process than the window itself and resolves that process
 * through AppInfo.FromProcessId. It then loads the logo's scale variant closest to the current display
 * scale. The icon methods swallow every exception and return null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using static Interop2.NativeMethods;

namespace PackageInterop
{
    /// <summary>
    /// A utility class for retrieving information about the current application package and operating system.
    /// </summary>
    /// <remarks>This class provides methods to determine if the application is running as a packaged app, to
    /// retrieve the current package version, to identify the operating system version, to find the process hosted
    /// in a window, and to attempt to retrieve the application icon for a packaged process.</remarks>
    public class PackageHelper
    {
        /// <summary>
        /// Retrieves the full name of the current process package.
        /// This method is used to determine if the application is running as a packaged app.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int pPackageFullNameLength, System.Text.StringBuilder pPackageFullName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Determines whether the application is running in a packaged environment.
        /// </summary>
        /// <remarks>A packaged environment typically refers to execution within a container or bundled
        /// runtime, such as an AppX or MSIX package. This method checks for the presence of the package full name via
        /// a platform-specific API to indicate packaging status.</remarks>
        /// <returns>true if the application is running within a packaged environment; otherwise, false.</returns>
        public static bool IsPackagedApp()
        {
            // Windows 7 and earlier are reported as unpackaged without calling
            // GetCurrentPackageFullName.
            if (IsWindows7OrEarlier())
                return false;
            int length = 0;
            var sb = new System.Text.StringBuilder(0);
            // The first call passes a zero length so that length receives the required size. The
            // second call uses a buffer of that size.
            GetCurrentPackageFullName(ref length, sb);
            sb = new System.Text.StringBuilder(length);
            // Only a result of 15700 counts as unpackaged; any other result makes the method
            // return true.
            return !(GetCurrentPackageFullName(ref length, sb) == 15700L);
        }

        // Windows 7 = 6.1
        public static bool IsWindows7OrEarlier()
        {
            var a = Environment.OSVersion.Version.Major;
            var b = Environment.OSVersion.Version.Minor;
            // Major and minor are merged into one number: 6.1 gives true, while 6.2 and 10.0 give
            // false.
            var version = a + b / 10.0;
            return version <= 6.1;
        }

        public static string FormatPackageVersion(Windows.ApplicationModel.Package Pf) => $"{Pf.Id.Version.Major}.{Pf.Id.Version.Minor}.{Pf.Id.Version.Build}.{Pf.Id.Version.Revision}";
        
        /// <summary>
        /// Gets the version of the current application package in the format "major.minor.build.revision".
        /// </summary>
        /// <remarks>The returned version string reflects the version specified in the application's 
        /// package manifest. This method is useful for applications that need to determine their own version at runtime.</remarks>
        /// <returns>A string containing the application's version, formatted as "major.minor.build.revision".</returns>
        public static string GetCurrentPackageVersion()
        {
            // Package.Current throws for a process without package identity, so check
            // IsPackagedApp first.
            var package = Windows.ApplicationModel.Package.Current; 
            return FormatPackageVersion(package);
        }

        /// <summary>
        /// Gets the process ID (PID) of the first child window that belongs to another process than the given window,
        /// such as the app hosted in a frame window.
        /// </summary>
        /// <param name="hwnd">The handle to the window.</param>
        /// <returns>The process ID (PID) of the hosted process, or 0 if no such child window could be found.</returns>
        public static int GetOwningProcessId(IntPtr hwnd)
        {
            var context = new EnumWindowState();
            context.foundProcessId = 0;
            // GetWindowThreadProcessId writes the process ID of hwnd into targetProcessId, which the callback compares
            // each child against.
            GetWindowThreadProcessId(hwnd, out context.targetProcessId);
            // EnumChildWindows receives a callback bound to context, so the result is read from
            // context.foundProcessId afterwards. It stays 0 if no child belongs to another
            // process.
            EnumChildWindows(hwnd, new EnumWindowsProc(context.EnumChildWindowCallback), IntPtr.Zero);
            return (int)context.foundProcessId;
        }

        public static System.Drawing.Icon? LoadPackageLogoIcon(PackageInterop.AppInfo? pkg)
        {
            try
            {
                if (pkg == null)
                    return null;

                if (pkg.Logo == null)
                    return null;

                // This converts the display scale to a percentage: a Dpi of 144 gives 150 and 120
                // gives 125.
                var dpi = (int)Math.Round(Wpf.Helpers.WpfHelpers.Dpi / 96.0 * 100);
                if (dpi <= 0)
                    return null;

                var extension = Path.GetExtension(pkg.Logo);
                var logoNoExt = pkg.Logo.Substring(0, pkg.Logo.Length - extension.Length);

                // Values that are not multiples of 50 are rounded down, so 125 becomes 100 and 175
                // becomes 150.
                if (dpi % 50 != 0)
                    dpi -= dpi % 50;

                string? path = null;
                // Variants named logo.scale-n.ext under pkg.Path are tried from the current scale
                // down to 100 in steps of 50. With Logo "Assets\Logo.png" at 150, the candidates
                // are "Assets\Logo.scale-150.png" and then "Assets\Logo.scale-100.png".
                for (; dpi >= 100; dpi -= 50)
                {
                    string fpath = String.Format("{0}.scale-{1}{2}", logoNoExt, dpi, extension);
                    string path2 = Path.Combine(pkg.Path, fpath);
                    if (File.Exists(path2))
                    {
                        path = path2;
                        break;
                    }
                }
                if (path == null)
                {
                    // If no variant at or below the current scale exists, the variants from 100 up
                    // to 800 are tried, so the smallest existing one wins. The unscaled logo file
                    // itself is never tried.
                    for (dpi = 100; dpi <= 800; dpi += 50)
                    {
                        string fpath = String.Format("{0}.scale-{1}{2}", logoNoExt, dpi, extension);
                        string path2 = Path.Combine(pkg.Path, fpath);
                        if (File.Exists(path2))
                        {
                            path = path2;
                            break;
                        }
                    }
                }
                if (path == null)
                    return null;

                using var img = new Bitmap(path);
                // The icon is built from the bitmap's HICON handle, at the size at which the file
                // was loaded.
                var hIcon = img.GetHicon();
                try
                {
                    using var tmp = Icon.FromHandle(hIcon);
                    return (Icon)tmp.Clone();
                }
                finally
                {
                    DestroyIcon(hIcon);
                }

            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Attempts to retrieve the application icon for the packaged app associated with the specified window handle.
        /// </summary>
        /// <remarks>This method attempts to resolve the application icon by examining the package and
        /// resources of the process associated with the given window handle. It is intended for use with packaged
        /// (MSIX) applications, such as those distributed via the Microsoft Store. If the process is not packaged or
        /// the icon cannot be resolved, the method returns null silently without throwing an exception.</remarks>
        /// <param name="hwnd">The handle to the window for which to retrieve the application icon. Must be a valid window handle.</param>
        /// <returns>An Icon representing the application icon for the packaged app, or <see langword="null"/> if the icon cannot
        /// be retrieved.</returns>
        public static System.Drawing.Icon? GetIconForWindow(IntPtr hwnd)
        {
            try
            {
                // A result of 0 or less means no hosted process was found, and the lookup ends
                // there.
                var f = GetOwningProcessId(hwnd);
                if (f <= 0)
                    return null;
                // AppInfo.FromProcessId receives the process ID. A null result, or one without a logo,
                // makes LoadPackageLogoIcon return null.
                var icon = LoadPackageLogoIcon(PackageInterop.AppInfo.FromProcessId(f));
                return icon;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The state used while enumerating the child windows of a window
        /// </summary>
        private sealed class EnumWindowState
        {
            /// <summary>
            /// The process of the enumerated parent window
            /// </summary>
            public uint targetProcessId;

            /// <summary>
            /// The first process found that differs from the parent window's process
            /// </summary>
            public uint foundProcessId;

            internal bool EnumChildWindowCallback(IntPtr childHwnd, IntPtr param)
            {
                // Children in the parent's process are skipped by returning true. The first child
                // in another process is stored in foundProcessId, and false is returned.
                GetWindowThreadProcessId(childHwnd, out uint childProcessId);
                if (targetProcessId == childProcessId)
                    return true;
                foundProcessId = childProcessId;
                return false;
            }
        }
    }
}
