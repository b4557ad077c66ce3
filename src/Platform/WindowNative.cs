/*
 * Wraps Win32, DWM, shell and WMI calls as static helpers on one partial class deriving from
 * Interop2.NativeMethods, so callers pass window, monitor or process handles and get plain values
 * back. Window measures come from DWM frame bounds and monitor info, scaled either by the window's
 * DPI or by the ratio of a monitor's area to its display-mode pixel width. Style, opacity and
 * z-order helpers read the current style word and write it back with bits added or removed, so
 * callers need no read-modify-write of their own. Most methods report failure as false, null, zero
 * or a default value rather than throwing, and the shared static logger records the failures that
 * are logged. The machine fingerprint joins registry hardware strings and volume serials into an
 * MD5-based, GUID-shaped string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Platform
{
  /// <summary>
  /// Provides functions based on Win32Wrapper
  /// </summary>
  public partial class WindowNative : Interop2.NativeMethods
  {
    /// <summary>
    /// Shared by all the static methods here; failures in the machine GUID, process owner count,
    /// working-set trim, window re-enable and AppUserModelId paths are reported through it rather
    /// than thrown.
    /// </summary>
    private static readonly Logging.AppLogger logger = new Logging.AppLogger("ZA7YE");

    /// <summary>
    /// Opens the package information of the specified package.
    /// </summary>
    /// <param name="packageFullName">The package full name.</param>
    /// <param name="flags">Currently reserved for future use. Must be 0.</param>
    /// <param name="packageInfoReference">Receives a reference to the package information.</param>
    /// <returns>Returns error codes (including success code)</returns>
    [DllImport("kernel32.dll", ExactSpelling = false, CharSet = CharSet.Unicode)]
    public static extern int OpenPackageInfoByFullName(string packageFullName, int flags, out IntPtr packageInfoReference);

    /// <summary>
    /// Retrieves the PACKAGE_INFO structure(s) associated with the specified package. 
    /// The data is a snapshot of the copy of the package database in memory when the handle was opened.
    /// </summary>
    /// <param name="packageInfoReference">A handle to the package information. Call OpenPackageInfoByFullName to obtain a handle to the package information.</param>
    /// <param name="flags">The functions to apply.</param>
    /// <param name="bufferLength">The size of <paramref name="buffer"/>, in bytes.</param>
    /// <param name="buffer">A caller-allocated buffer that receives the requested information.</param>
    /// <param name="count">The number of PACKAGE_INFO structures returned in buffer.</param>
    /// <returns>Returns error codes (including success code)</returns>
    [DllImport("kernel32.dll", ExactSpelling =false, CharSet =CharSet.Unicode)]
    public static extern int GetPackageInfo(IntPtr packageInfoReference, PackageFilter flags, ref int bufferLength, IntPtr buffer, out int count);


    #region Architecture

    /// <summary>
    /// Determines the platform this application runs on
    /// </summary>
    /// <returns></returns>
    public static string GetProcessorArchitecture()
    {
      string platform;
      // IsWow64Process2 is tried first; it yields false for a process running natively rather than
      // under WOW64, and control then falls through to GetNativeSystemInfo.
      if (TryGetPackagePlatform(out platform))
        return platform;

      // Else try the system info method
      try
      {
        Interop2.NativeMethods.ProcessorInfo nativeInfo;
        Interop2.NativeMethods.GetNativeSystemInfo(out nativeInfo);

        // Maps the native architecture code to the same names TryGetPackagePlatform uses, so both
        // paths give comparable strings; an unlisted code such as 7 becomes "Unknown(7)".
        switch (nativeInfo.ProcessorArchitecture)
        {
          case 0: return "X86";
          case 5: return "Arm";
          case 6: return "IA64";
          case 9: return "X64";
          case 12: return "Arm64";
          default: return $"Unknown({nativeInfo.ProcessorArchitecture})";
        }
      }
      catch
      {
        // Reached only when GetNativeSystemInfo throws; the framework's OS architecture enum name
        // is the last fallback.
        return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
      }
    }

    /// <summary>
    /// Tries to get the machine's platform via IsWow64Process2
    /// </summary>
    /// <param name="platform">A more detailed string representation of the platform</param>
    /// <returns>Whether the IsWow64Process2 call was succesful.</returns>
    static bool TryGetPackagePlatform(out string platform)
    {
      platform = null;

      try
      {
        ushort imageFileMachine, processMachine;

        if (!Interop2.NativeMethods.IsWow64Process2(Interop2.NativeMethods.GetCurrentProcess(), out imageFileMachine, out processMachine))
          return false;
        // For a process not running under WOW64 the API reports the process machine as unknown, so
        // false sends the caller to the native system info path instead of returning an empty
        // answer.
        if (processMachine == 0) // IMAGE_FILE_MACHINE_UNKNOWN
          return false;

        // Every branch, default included, returns true, so once a non-zero machine value arrives
        // the caller never falls back; a value of 0x1234 yields "Unknown(0x1234)".
        switch (processMachine)
        {
          case 0x014C: // IMAGE_FILE_MACHINE_I386
            platform = "X86";
            return true;
          case 0x8664: // IMAGE_FILE_MACHINE_AMD64
            platform = "X64";
            return true;
          case 0x01C4: // IMAGE_FILE_MACHINE_ARMNT
            platform = "Arm";
            return true;
          case 0xAA64: // IMAGE_FILE_MACHINE_ARM64
            platform = "Arm64";
            return true;
          case 0x0200: // IMAGE_FILE_MACHINE_IA64
            platform = "IA64";
            return true;
          default:
            // See https://docs.microsoft.com/en-us/windows/win32/sysinfo/image-file-machine-constants for others
            platform = $"Unknown(0x{processMachine:X4})";
            return true;
        }
      }
      catch (EntryPointNotFoundException)
      {
        // A system without the export or the DLL makes the call throw; false lets
        // GetProcessorArchitecture try GetNativeSystemInfo instead.
        return false;
      }
      catch (DllNotFoundException)
      {
        return false;
      }
    }
    #endregion Architecture

    #region Window measures

    /// <summary>
    /// The DWMWA_EXTENDED_FRAME_BOUNDS flag indicates a value which is the logical boundary of a window.
    /// </summary>
    public static bool GetExtendedFrameBounds(IntPtr hWnd, ref Interop2.NativeMethods.NativeRect rect)
    {
      int size = Marshal.SizeOf(typeof(Interop2.NativeMethods.NativeRect));
      // Success means DwmGetWindowAttribute returned 0; callers should not rely on rect when false
      // is returned.
      return Interop2.NativeMethods.DwmGetWindowAttribute(hWnd, 9u, ref rect, size) == 0; // DWMWA_EXTENDED_FRAME_BOUNDS
    }

    /// <summary>
    /// The DWMWA_CAPTION_BUTTON_BOUNDS flag indicates a value which is the boundary of the caption buttons in a window.
    /// </summary>
    public static bool TryGetCaptionBoundsOfWindow(IntPtr hWnd, ref Interop2.NativeMethods.NativeRect rect)
    {
      int size = Marshal.SizeOf(typeof(Interop2.NativeMethods.NativeRect));
      // True only on a zero result; IsOverlappingTaskbar uses this as its fallback when title bar
      // info is unavailable.
      return Interop2.NativeMethods.DwmGetWindowAttribute(hWnd, 5u, ref rect, size) == 0; // DWMWA_CAPTION_BUTTON_BOUNDS
    }

    /// <summary>TryGetCaptionBoundsOfWindow under the name the window item calls.</summary>
    public static bool Acrv(IntPtr hWnd, ref Interop2.NativeMethods.NativeRect rect) => TryGetCaptionBoundsOfWindow(hWnd, ref rect);

    /// <summary>
    /// The DWMWA_EXTENDED_FRAME_BOUNDS of a window, scaled to 96 DPI using the DPI of the window.
    /// </summary>
    public static bool GetScaledExtendedFrameBounds(IntPtr hWnd, ref Interop2.NativeMethods.NativeRect rect)
    {
      if (!GetExtendedFrameBounds(hWnd, ref rect))
        return false;

      // Each edge is multiplied by 96/DPI to get 96-DPI units; at 144 DPI a Left of 300 becomes
      // (int)(300 × 0.667) = 200, truncated toward zero.
      int sysDpi = Interop2.NativeMethods.GetDpiForWindow(hWnd);
      rect.Top = (int)(rect.Top * (96d / sysDpi));
      rect.Bottom = (int)(rect.Bottom * (96d / sysDpi));
      rect.Left = (int)(rect.Left * (96d / sysDpi));
      rect.Right = (int)(rect.Right * (96d / sysDpi));
      return true;
    }
    #endregion Window measures

    #region Process functions
    public static System.Diagnostics.Process GetProcessFromWindow(IntPtr hwndHandle)
    {
      // A zero process id means the handle did not resolve to a process, so null is returned;
      // GetProcessById can still throw if the process has exited in the meantime.
      Interop2.NativeMethods.GetWindowThreadProcessId(hwndHandle, out uint processId);
      if (processId == 0)
          return null;

      return System.Diagnostics.Process.GetProcessById((int)processId);
    }
    #endregion Process functions

    #region Window Properties

    /// <summary>
    /// Gets the window bLevelLayeredOpacity (GetLayeredWindowAttributes)
    /// </summary>
    public static byte GetWindowOpacity(IntPtr hWnd)
    {
      // When the call fails the window is treated as fully opaque and 255 is returned, so windows
      // that were never made layered still report a usable opacity.
      if (Interop2.NativeMethods.GetLayeredWindowAttributes(hWnd, out uint colorKey, out byte bLevelLayeredOpacity, out uint pdwFlags))
        return bLevelLayeredOpacity;
      return 255;
    }

    /// <summary>
    /// Returns the extended styles from a window as uint.
    /// </summary>
    /// <returns>The extended styles of a window as uint</returns>
    public static uint GetWindowExStyle(IntPtr hWnd)
    {
      return Interop2.NativeMethods.GetWindowLong(hWnd, -20); // GWL_EXSTYLE
    }

    /// <summary>
    /// Sets the extended styles on windows.
    /// </summary>
    public static int SetWindowExStyle(IntPtr hWnd, uint newStyles)
    {
      return Interop2.NativeMethods.SetWindowLong(hWnd, -20, newStyles); // GWL_EXSTYLE
    }

    /// <summary>
    /// Adds extended styles to the current extended styles of a window.
    /// </summary>
    public static bool AddWindowExStyle(IntPtr hWnd, uint newStyles)
    {
      // A zero style word is treated as a failed read, so nothing is written and false is
      // returned; a window whose extended style really is 0 can't gain styles through this method.
      uint currentLonExStyles = GetWindowExStyle(hWnd);
      if (currentLonExStyles == 0)
        return false;
      // SetWindowLong returns the previous value, which is non-zero here because current was
      // non-zero, so a zero result signals failure.
      return SetWindowExStyle(hWnd, currentLonExStyles | newStyles) != 0;
    }

    /// <summary>
    /// Adds styles to the current styles of a window.
    /// </summary>
    public static bool AddWindowStyle(IntPtr hWnd, uint newStyles)
    {
      // Same zero-means-failure rule as AddWindowExStyle, applied to the standard style word.
      uint currentLonStyles = GetWindowStyle(hWnd);
      if (currentLonStyles == 0)
        return false;
      return SetWindowStyle(hWnd, currentLonStyles | newStyles) != 0;
    }
    #endregion Window Properties

    #region Standard Window Style (Wrappers)

    /// <summary>
    /// Gets the WindowStyles of a window as an uint.
    /// </summary>
    /// <param name="windowIntPtr"></param>
    /// <returns></returns>
    public static uint GetWindowStyle(IntPtr windowIntPtr)
    {
      return Interop2.NativeMethods.GetWindowLong(windowIntPtr, -16); // GWL_STYLE
    }

    /// <summary>
    /// Sets the WindowStyles of a window from an uint.
    /// </summary>
    /// <param name="hWnd"></param>
    /// <param name="newStyles"></param>
    public static int SetWindowStyle(IntPtr hWnd, uint newStyles)
    {
      return Interop2.NativeMethods.SetWindowLong(hWnd, -16, newStyles); // GWL_STYLE
    }

    #endregion Standard Window Style (Wrappers)

    #region strings

    /// <summary>
    /// Gets the title bar of the given windows handle.
    /// </summary>
    /// <param name="windowHanlde">The windows handle to get the title bar of.</param>
    /// <returns></returns>
    public static string GetWindowTitle(IntPtr windowHanlde)
    {
      int length = Interop2.NativeMethods.GetWindowTextLength(windowHanlde);

      if (length > 0)
      {
        // One extra slot holds the terminating null so the full title fits; a zero or failed
        // length returns an empty string, not null.
        StringBuilder s = new StringBuilder(length + 1);
        Interop2.NativeMethods.GetWindowText(windowHanlde, s, s.Capacity);

        return s.ToString();
      }
      return string.Empty;
    }

    /// <summary>
    /// Gets the class name of the given windows handle.
    /// </summary>
    /// <param name="windowHanlde">The windows handle to get the class name of.</param>
    /// <returns></returns>
    public static string GetWindowClassName(IntPtr windowHanlde)
    {
      StringBuilder classNameText = new StringBuilder(256);
      // A zero result means failure and yields null, unlike GetWindowTitle's empty string;
      // GetDesktopHandle compares this result with a class name, so null never matches.
      if (Interop2.NativeMethods.GetClassName(windowHanlde, classNameText, classNameText.Capacity) > 0)
      {
        return classNameText.ToString();
      }
      return null;
    }


    #endregion strings

    #region Methods to check properties of a process

    public static string ReadRegistryString(string leftKey, string rightKey)
    {
      string value = null;
      try
      {
        // Opened read-only under HKEY_LOCAL_MACHINE; a missing key leaves rk null and the
        // null-conditional chain returns null. Any exception, such as denied access, is swallowed
        // and null is returned.
        using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(leftKey, false))
        {
          value = rk?.GetValue(rightKey)?.ToString();
        }
      }
      catch (Exception)
      {
      }
      return value;
    }

    public static string GetMachineGuid()
    {
      //HKEY_LOCAL_MACHINE "SOFTWARE\\Microsoft\\Cryptography", L"MachineGuid"
      string value = ReadRegistryString("SOFTWARE\\Microsoft\\Cryptography", "MachineGuid");
      // A missing value is logged and notified, and a present but non-GUID value is logged with
      // its raw text; both return null. The parsed Guid is discarded and the registry text is
      // returned as read.
      if (value == null)
      {
        logger.ErrorAndNotify("539V3", false);
        return null;
      }
      Guid g;
      if (!Guid.TryParse(value, out g))
      {
        logger.ErrorFormatted("H70WC", value);
        return null;
      }
      return value;
    }
    #endregion // Methods to check properties of a process

    #region DeviceId

    /// <summary>
    /// Gets an ID for the device used to identify the device by software.
    /// <para>
    /// The ID is a GUID in the format: <c>{B7A96F41-9E11-5F87-AC73-F81E84C25471}</c>
    /// </para>
    /// </summary>
    /// <param name="components">Specify which components should be used.</param>
    /// <returns>a string representing the ID or null on errors</returns>
    public static string ComputeMachineFingerprint(FingerprintOptions components)
    {
      try
      {
        // Gather all available information.
        var items = new List<string>() { "Identifier", "VideoBiosDate", "VideoBiosVersion" };
        // Values under the System key are concatenated in list order, missing ones skipped, so the
        // order of items decides the hash input.
        var list = items.Select(item => ReadRegistryString(@"HARDWARE\DESCRIPTION\System", item)).Where(regValue => regValue != null).Aggregate("", (current, regValue) => current + regValue);
        // A constant suffix is appended whatever the machine's architecture; changing it changes
        // every ID this method produces.
        list += "X64";

        // Whitespace is stripped so spacing differences in registry strings don't change the hash.
        list = Regex.Replace(list, @"\s+", "");

        string addition = "";

        // Include system information based on the components parameter
        if ((components & FingerprintOptions.MainBoard) != 0)
        {
          // The main board
          var mainboardItems = new List<string> { "BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion", "BIOSVendor", "BIOSReleaseDate" };

          // Mainboard and BIOS values are concatenated in list order, missing ones skipped.
          addition += mainboardItems.Select(item => ReadRegistryString(@"HARDWARE\DESCRIPTION\System\BIOS", item)).Where(regValue => regValue != null).Aggregate("", (current, regValue) => current + regValue);

          addition = Regex.Replace(addition, @"\s+", "");
          if (addition != string.Empty)
            list += addition;
        }
        if ((components & FingerprintOptions.Processor) != 0)
        {
          // The cpu
          var cpuItems = new List<string> { "ProcessorNameString", "~MHz", "Identifier", "VendorIdentifier" };

          // addition is not reset between sections, so when MainBoard is also requested its text
          // is appended a second time here, and the hash depends on this. A missing value adds
          // nothing because string + null concatenates as empty.
          addition += cpuItems.Aggregate("", (current, item) => current + ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", item));
          // Reads the second processor entry the same way; where that entry is absent every read
          // is null and adds nothing.
          addition = cpuItems.Aggregate(addition, (current, item) => current + ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\1", item));
          addition = Regex.Replace(addition, @"\s+", "");
          if (addition != string.Empty)
            list += addition;
        }
        if ((components & FingerprintOptions.LogicalDrives) != 0)
        {
          // Drive serial numbers
          var drives = DriveInfo.GetDrives();
          foreach (var drive in drives)
          {
            // Only the first character of Name is used to build the root path, for example "C:\";
            // a non-zero result from GetVolumeInformation appends serNum in decimal.
            String sDrive = drive.Name.Substring(0, 1) + @":\";
            uint serNum = 0;
            uint maxCompLen = 0;
            var sysFileFlags = new StringBuilder(256);
            uint sysFileSize = 0;
            var sysFileName = new StringBuilder(256);
            if (Interop2.NativeMethods.GetVolumeInformation(sDrive, sysFileFlags, (uint)sysFileFlags.Capacity, ref serNum, ref maxCompLen, ref sysFileSize, sysFileName, (uint)sysFileName.Capacity) != 0)
              addition += serNum.ToString();
          }
          // addition still holds the text of earlier sections, which is appended again together
          // with the serials.
          addition = Regex.Replace(addition, @"\s+", "");
          if (addition != string.Empty)
            list += addition;
        }

        // Create the MD5 hash and add special characters around it
        // Example ID: {B7A96F41-9E11-5F87-AC73-F81E84C25471}
        string id;
        // MD5 turns the gathered text into a fixed 16-byte value, which becomes 32 uppercase hex
        // characters.
        using (var md5 = MD5.Create())
        {
          // ASCII encoding replaces every non-ASCII character with '?', so registry strings that
          // differ only in such characters hash the same.
          var asciis = System.Text.Encoding.ASCII.GetBytes(list);
          var hash = md5.ComputeHash(asciis);

          var sb = new StringBuilder();
          foreach (var b in hash)
            sb.Append(b.ToString("X2"));
          id = sb.ToString();
        }

        // The 32 hex characters are split 8-4-4-4-12 to give the GUID shape: characters 0–7 form
        // the first group and 20–31 the last.
        string p1 = id.Substring(0, 8);
        string p2 = id.Substring(8, 4);
        string p3 = id.Substring(12, 4);
        string p4 = id.Substring(16, 4);
        string p5 = id.Substring(20, 12);
        return "{" + p1 + "-" + p2 + "-" + p3 + "-" + p4 + "-" + p5 + "}";
      }
      catch (Exception)
      {
        // Any exception, in the registry, drive or hashing steps, yields null rather than a
        // partial ID.
        return null;
      }
    }
    #endregion

    public static Interop2.NativeMethods.NativePoint GetCenteredPoint(Interop2.NativeMethods.NativeRect outer, Interop2.NativeMethods.NativeRect inner)
    {
      // Centers inner's size inside outer: for outer (0,0,1920,1080) and an 800×600 inner, x =
      // (1920−800)/2 + 0 = 560 and y = (1080−600)/2 + 0 = 240. Integer division truncates, and an
      // inner larger than outer gives a point left of or above outer.
      int aw = inner.Right - inner.Left;
      int ah = inner.Bottom - inner.Top;
      int x = (outer.Right - outer.Left - aw) / 2 + outer.Left;
      int y = (outer.Bottom - outer.Top - ah) / 2 + outer.Top;

      return new Interop2.NativeMethods.NativePoint(x, y);
    }

    public static void CenterWindowInRect(Interop2.NativeMethods.NativeRect area, nint hWnd)
    {
      Interop2.NativeMethods.NativeRect windowRect = default(Interop2.NativeMethods.NativeRect);
      Interop2.NativeMethods.GetWindowRect(hWnd, ref windowRect);
      // Only the width and height of windowRect feed the calculation; the window is moved to the
      // centered point.
      Interop2.NativeMethods.NativePoint position = GetCenteredPoint(area, windowRect);
      SetWindowPosition(hWnd, position.X, position.Y);
    }

    public static void CenterWindowOnWindow(nint hWnd, nint hWndTarget)
    {
      Interop2.NativeMethods.NativeRect targetRect = default(Interop2.NativeMethods.NativeRect);
      // The target's full window rect, frame included, is the area hWnd is centered in.
      Interop2.NativeMethods.GetWindowRect(hWndTarget, ref targetRect);
      CenterWindowInRect(targetRect, hWnd);
    }

    public static bool IsInteractiveWindow(nint hWnd)
    {
      // Check order decides the result: cloaked and tool windows are rejected first, so the
      // app-window style can't override them; the app-window style then wins even for owned
      // windows, and only after that does having an owner reject a window.
      if (IsWindowCloaked(hWnd))
        return false;

      uint exStyle = GetWindowExStyle(hWnd);
      if ((exStyle & 0x00000080) != 0) // WS_EX_TOOLWINDOW
        return false;
      if ((exStyle & 0x00040000) != 0) // WS_EX_APPWINDOW
        return true;

      // Owned windows are not interactive
      if (Interop2.NativeMethods.GetWindowLong(hWnd, -8) != 0) // GWLP_HWNDPARENT
        return false;
      return true;
    }

    public static nint GetPrimaryMonitor()
    {
      // The primary monitor is found from the origin point; default-to-primary returns it even if
      // the point lies outside every monitor.
      Interop2.NativeMethods.NativePoint origin = new Interop2.NativeMethods.NativePoint(0, 0);
      return Interop2.NativeMethods.MonitorFromPoint(origin, Interop2.NativeMethods.MonitorDefault.MONITOR_DEFAULTTOPRIMARY);
    }

    public static ScreenEdge GetTaskbarEdge()
    {
      nint monitor = GetPrimaryMonitor();
      if (monitor == IntPtr.Zero)
        return ScreenEdge.Bottom;

      // Every failure returns Bottom, the same edge returned when work area and monitor area
      // match. Edges are tested bottom, top, left, right: for a 1080-high monitor whose work area
      // ends at 1040, the first test returns Bottom.
      Interop2.NativeMethods.MonitorInfo info = new Interop2.NativeMethods.MonitorInfo();
      if (!Interop2.NativeMethods.GetMonitorInfo(monitor, info))
        return ScreenEdge.Bottom;

      // The taskbar sits on the edge where the work area is smaller than the monitor
      if (info.WorkArea.Bottom < info.MonitorArea.Bottom)
        return ScreenEdge.Bottom;
      if (info.WorkArea.Top > info.MonitorArea.Top)
        return ScreenEdge.Top;
      if (info.WorkArea.Left > info.MonitorArea.Left)
        return ScreenEdge.Left;
      if (info.WorkArea.Right < info.MonitorArea.Right)
        return ScreenEdge.Right;
      return ScreenEdge.Bottom;
    }

    public static double GetVisibleAreaRatio(nint hWnd)
    {
      // Overlap is measured against each monitor's work area, not the full monitor, so parts under
      // a taskbar count as hidden.
      List<Interop2.NativeMethods.MonitorInfo> monitors = GetMonitors();
      if (monitors == null || monitors.Count == 0)
        return 0d;

      Interop2.NativeMethods.NativeRect window = default(Interop2.NativeMethods.NativeRect);
      if (!Interop2.NativeMethods.GetWindowRect(hWnd, ref window))
        return 0d;

      // A zero or negative area returns 0 before any division.
      int windowArea = (window.Right - window.Left) * (window.Bottom - window.Top);
      if (windowArea <= 0)
        return 0d;

      int visibleArea = 0;
      foreach (Interop2.NativeMethods.MonitorInfo monitor in monitors)
      {
        Interop2.NativeMethods.NativeRect work = monitor.WorkArea;
        bool intersects = window.Right > work.Left && window.Left < work.Right && window.Bottom > work.Top && window.Top < work.Bottom;
        if (!intersects)
          continue;

        // Clips the window to the work area on each axis: for window (−200,0,600,400) and work
        // area (0,0,1920,1040), width is 800−200 = 600 and height 400, so 240000 of 320000 is
        // visible and the ratio is 0.75.
        int width = window.Right - window.Left;
        if (window.Right > work.Right)
          width -= window.Right - work.Right;
        if (window.Left < work.Left)
          width -= work.Left - window.Left;

        int height = window.Bottom - window.Top;
        if (window.Bottom > work.Bottom)
          height -= window.Bottom - work.Bottom;
        if (window.Top < work.Top)
          height -= work.Top - window.Top;

        visibleArea += width * height;
        // Stops early once the visible sum covers the whole window area.
        if (visibleArea >= windowArea)
          break;
      }
      return (double)visibleArea / windowArea;
    }

    public static bool HasMinimizeStyle(nint hWnd)
    {
      // Tests one bit of the standard style word read through GetWindowStyle; HasMaximizeStyle
      // tests another bit the same way.
      return (GetWindowStyle(hWnd) & 0x20000000) != 0;
    }

    public static bool HasMaximizeStyle(nint hWnd)
    {
      return (GetWindowStyle(hWnd) & 0x01000000) != 0;
    }

    public static bool IsWindowCloaked(nint hWnd)
    {
      int cloaked = 0;
      // A failed DWM query counts as not cloaked, so IsInteractiveWindow goes on to check styles
      // for such windows.
      if (Interop2.NativeMethods.DwmGetWindowAttributeInt(hWnd, 14u, ref cloaked, Marshal.SizeOf(typeof(int))) != 0) // DWMWA_CLOAKED
        cloaked = 0;
      return cloaked != 0;
    }

    public static string GetProcessOwnerName(System.Diagnostics.Process process)
    {
      nint token = IntPtr.Zero;
      try
      {
        // The token is opened for query only; any exception while opening it or reading the
        // identity returns null, and finally closes the token whenever one was obtained.
        Interop2.NativeMethods.OpenProcessToken(process.Handle, 8u, out token); // TOKEN_QUERY
        string name;
        using (WindowsIdentity identity = new WindowsIdentity(token))
          name = identity.Name;
        // Drops the domain part, so "DOMAIN\name" becomes "name".
        return name.Contains("\\") ? name.Substring(name.IndexOf("\\") + 1) : name;
      }
      catch
      {
        return null;
      }
      finally
      {
        if (token != IntPtr.Zero)
          Interop2.NativeMethods.CloseHandle(token);
      }
    }

    public static bool ProcessExists(int processId)
    {
      try
      {
        // Reading Handle throws for a process that exists but can't be opened, so it also reports
        // false; an id with no running process throws ArgumentException and is reported false as
        // well.
        using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId))
          return process.Handle != IntPtr.Zero;
      }
      catch (System.ComponentModel.Win32Exception)
      {
      }
      catch (ArgumentException)
      {
      }
      catch (InvalidOperationException)
      {
      }
      return false;
    }

    public static int CountProcessesByOwner(string userName, string processName)
    {
      var searcher = new ManagementObjectSearcher();
      // Backslashes and double quotes are escaped so the name fits inside the double-quoted WQL
      // literal; a null name queries for an empty name.
      string escapedName = (processName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
      searcher.Query.QueryString = "SELECT * FROM Win32_Process WHERE Name = \"" + escapedName + "\"";

      int count = 0;
      using (searcher)
      using (ManagementObjectCollection results = searcher.Get())
      foreach (ManagementObject process in results)
      {
        try
        {
          string[] owner = new string[2];
          // GetOwner fills the array with user name then domain; only the user name is compared,
          // exactly and case-sensitively, so the same name on different domains counts together.
          process.InvokeMethod("GetOwner", owner);
          if (owner[0] == userName)
            count++;
        }
        catch (Exception ex)
        {
          // A process whose owner can't be read is logged and skipped, not counted.
          logger.WarnMessage("Failed to get the username for process via managementObject. Exception: " + ex.Message);
        }
        finally
        {
          process.Dispose();
        }
      }
      return count;
    }

    public static string GetProcessImagePath(nint processHandle, int capacity = 1024)
    {
      StringBuilder path = new StringBuilder(capacity);
      uint size = (uint)(path.Capacity + 1);
      // A zero result means the query failed, for example on a handle without query rights, and
      // null is returned.
      if (Interop2.NativeMethods.QueryFullProcessImageName(processHandle, 0u, path, ref size) == 0)
        return null;
      return path.ToString();
    }

    public static System.Drawing.Icon GetProcessIcon(int processId)
    {
      nint processHandle = IntPtr.Zero;
      try
      {
        // Limited query access is enough to read the image path; any failure, including a missing
        // path, ends in the catch and returns null, and finally closes the handle either way.
        processHandle = Interop2.NativeMethods.OpenProcess(0x1000, false, processId); // PROCESS_QUERY_LIMITED_INFORMATION
        return System.Drawing.Icon.ExtractAssociatedIcon(GetProcessImagePath(processHandle, 1024));
      }
      catch
      {
        return null;
      }
      finally
      {
        if (processHandle != IntPtr.Zero)
          Interop2.NativeMethods.CloseHandle(processHandle);
      }
    }

    public static nint GetDesktopHandle(DesktopHandleKind kind)
    {
      // Starts from the shell window; when it hosts SHELLDLL_DefView directly, the Worker result
      // stays equal to Shell.
      nint shellWindow = Interop2.NativeMethods.GetShellWindow();
      nint workerWindow = shellWindow;
      nint defView = Interop2.NativeMethods.FindWindowEx(shellWindow, IntPtr.Zero, "SHELLDLL_DefView", null);
      nint listViewWindow = Interop2.NativeMethods.FindWindowEx(defView, IntPtr.Zero, "SysListView32", "FolderView");

      // The desktop icons may be hosted by a WorkerW window instead of the shell window
      if (defView == IntPtr.Zero)
      {
        // Otherwise scans top-level windows for the first WorkerW hosting the view and stops the
        // scan by returning false. The lambda writes the captured locals, so they are set when
        // EnumWindows returns; if none is found, DefView and ListView stay zero while Worker
        // remains the shell window.
        Interop2.NativeMethods.EnumWindows(new Interop2.NativeMethods.WindowEnumProc((hwnd, lParam) =>
        {
          if (GetWindowClassName(hwnd) == "WorkerW")
          {
            nint view = Interop2.NativeMethods.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (view != IntPtr.Zero)
            {
              workerWindow = hwnd;
              defView = view;
              listViewWindow = Interop2.NativeMethods.FindWindowEx(view, IntPtr.Zero, "SysListView32", "FolderView");
              return false;
            }
          }
          return true;
        }), IntPtr.Zero);
      }

      // An unlisted kind returns zero.
      switch (kind)
      {
        case DesktopHandleKind.Shell:
          return shellWindow;
        case DesktopHandleKind.Worker:
          return workerWindow;
        case DesktopHandleKind.DefView:
          return defView;
        case DesktopHandleKind.ListView:
          return listViewWindow;
        default:
          return IntPtr.Zero;
      }
    }

    public static System.Drawing.Bitmap CaptureWindowBitmap(nint hWnd)
    {
      nint bitmapHandle = IntPtr.Zero;
      nint memoryDc = IntPtr.Zero;
      nint windowDc = IntPtr.Zero;
      try
      {
        Interop2.NativeMethods.NativeRect rect = default(Interop2.NativeMethods.NativeRect);
        Interop2.NativeMethods.GetWindowRect(hWnd, ref rect);
        // Size comes from the full window rect, frame included, which matches the window DC that
        // also covers the non-client area.
        var size = new System.Drawing.Size(rect.Right - rect.Left, rect.Bottom - rect.Top);

        windowDc = Interop2.NativeMethods.GetWindowDC(hWnd);
        memoryDc = Interop2.NativeMethods.CreateCompatibleDC(windowDc);
        bitmapHandle = Interop2.NativeMethods.CreateCompatibleBitmap(windowDc, size.Width, size.Height);
        nint previousObject = Interop2.NativeMethods.SelectObject(memoryDc, bitmapHandle);
        // Copies the window DC into the compatible bitmap selected into the memory DC, starting at
        // the window's top-left corner.
        Interop2.NativeMethods.BitBlt(memoryDc, 0, 0, size.Width, size.Height, windowDc, 0, 0, 0x40CC0020); // SRCCOPY | CAPTUREBLT

        // FromHbitmap makes a managed copy, so the GDI bitmap can be deleted in finally; the
        // previous object is selected back first so the bitmap is no longer selected into the DC
        // when it is deleted.
        System.Drawing.Bitmap bitmap = System.Drawing.Image.FromHbitmap(bitmapHandle);
        Interop2.NativeMethods.SelectObject(memoryDc, previousObject);
        return bitmap;
      }
      catch (Exception)
      {
        // Any failure returns null; finally releases whichever of the three GDI resources were
        // created, in reverse order of creation.
        return null;
      }
      finally
      {
        if (bitmapHandle != IntPtr.Zero)
          Interop2.NativeMethods.DeleteObject(bitmapHandle);
        if (memoryDc != IntPtr.Zero)
          Interop2.NativeMethods.DeleteDC(memoryDc);
        if (windowDc != IntPtr.Zero)
          Interop2.NativeMethods.ReleaseDC(hWnd, windowDc);
      }
    }

    public static nint CombineRectangles(Interop2.NativeMethods.WinEventType eventMin, Interop2.NativeMethods.WinEventType eventMax, Interop2.NativeMethods.WinEventProc callback)
    {
      // Installs an out-of-context WinEvent hook for the event range across all processes and
      // threads, both ids being 0. The caller must keep the callback delegate referenced while the
      // hook lives, since the native side holds no managed reference to it.
      return Interop2.NativeMethods.SetWinEventHook(eventMin, eventMax, IntPtr.Zero, callback, 0, 0, Interop2.NativeMethods.WinEventFlags.OutOfContext);
    }

    public static bool IsUserSessionActive()
    {
      Interop2.NativeMethods.SessionState state;
      // A non-zero return is treated as failure and reported as inactive.
      if (Interop2.NativeMethods.GetSessionState(out state) != 0)
        return false;
      return state == Interop2.NativeMethods.SessionState.Active;
    }

    public static bool IsNotHung(nint hWnd)
    {
      nint region = Interop2.NativeMethods.CreateRectRgn(0, 0, 0, 0);
      // An empty region is created for GetWindowRgn to fill, and the result is true unless that
      // call returns 2.
      try
      {
        return Interop2.NativeMethods.GetWindowRgn(hWnd, region) != 2;
      }
      finally
      {
        Interop2.NativeMethods.DeleteObject(region);
      }
    }

    public static bool RemoveWindowExStyle(nint hWnd, uint styles)
    {
      // Same zero-means-failure rule as AddWindowExStyle; the bits are cleared with AND NOT, so
      // removing 0x80 from 0x40080 leaves 0x40000.
      uint current = GetWindowExStyle(hWnd);
      if (current == 0) return false;
      return SetWindowExStyle(hWnd, current & ~styles) != 0;
    }
    public static bool SetWindowOpacity(nint hWnd, byte opacity)
    {
      // The layered bit is set first, since layered attributes apply only to layered windows; the
      // window keeps that style even at opacity 255.
      SetWindowExStyle(hWnd, GetWindowExStyle(hWnd) | 0x00080000); // WS_EX_LAYERED
      return Interop2.NativeMethods.SetLayeredWindowAttributes(hWnd, 0, opacity, 2); // LWA_ALPHA
    }
    public static bool SetWindowVisibilityState(nint hWnd, uint showCommand, bool fallbackToShowWindow = false)
    {
      // Only ShowCommand changes, so the stored normal position and size are written back as they
      // were.
      Interop2.NativeMethods.WindowAttributeData placement = Interop2.NativeMethods.WindowAttributeData.Create();
      if (!Interop2.NativeMethods.GetWindowPlacement(hWnd, ref placement)) return false;
      placement.ShowCommand = showCommand;
      bool success = Interop2.NativeMethods.SetWindowPlacement(hWnd, ref placement);
      // Non-short-circuit & evaluates both operands; ShowWindow runs only when SetWindowPlacement
      // failed and the caller allowed the fallback, and its result is then returned.
      if (!success & fallbackToShowWindow)
      {
        return Interop2.NativeMethods.ShowWindow(hWnd, (int)showCommand);
      }
      return success;
    }
    public static void FadeInWindow(nint hWnd, int delay, bool activate)
    {
      // Opacity is set before showing, so the window appears translucent rather than at full
      // opacity.
      SetWindowOpacity(hWnd, 20);
      Interop2.NativeMethods.ShowWindow(hWnd, activate ? 5 : 4);
      // Blocks the calling thread for about 255 × delay ms; a delay of 2 gives roughly half a
      // second plus call overhead.
      for (int opacity = 1; opacity <= 255; opacity++)
      {
        SetWindowOpacity(hWnd, (byte)opacity);
        System.Threading.Thread.Sleep(delay);
      }
    }
    public static void FadeOutWindow(nint hWnd, int delay)
    {
      for (int opacity = 254; opacity >= 0; opacity--)
      {
        SetWindowOpacity(hWnd, (byte)opacity);
        System.Threading.Thread.Sleep(delay);
      }
      // Hides only after the last step reaches 0, then restores 255 so the window is fully opaque
      // the next time it is shown.
      Interop2.NativeMethods.ShowWindow(hWnd, 0);
      SetWindowOpacity(hWnd, 255);
    }
    public static bool IsPrimaryStateSet(int key)
    {
      // Reads the low-order bit of GetKeyState's result; IsSecondaryStateSet reads the next bit
      // the same way.
      return (1 & Interop2.NativeMethods.GetKeyState(key)) != 0;
    }
    public static bool IsSecondaryStateSet(int key)
    {
      return (2 & Interop2.NativeMethods.GetKeyState(key)) != 0;
    }
    public static bool HasHighStateBits(int key)
    {
      // True only when every bit of 0xFF00 is set in the key state.
      return ((Interop2.NativeMethods.GetKeyState(key)) & 65280) == 65280;
    }
    public static List<Interop2.NativeMethods.MonitorInfo> GetMonitors()
    {
      var monitors = new List<Interop2.NativeMethods.MonitorInfo>();
      // EnumDisplayMonitors calls this synchronously, once per monitor, and each call appends one
      // MonitorInfo to the captured list.
      var callback = new Interop2.NativeMethods.MonitorEnumProc((IntPtr hMonitor, IntPtr hdc, ref Interop2.NativeMethods.NativeRect rect, IntPtr data) =>
      {
        Interop2.NativeMethods.MonitorInfo info = new Interop2.NativeMethods.MonitorInfo();
        Interop2.NativeMethods.GetMonitorInfo(hMonitor, info);
        // When GetMonitorInfo leaves a zero-width or zero-height area, the rect passed to the
        // callback replaces it, so GetVisibleAreaRatio never works from an empty area.
        if (info.MonitorArea.Right - info.MonitorArea.Left == 0 || info.MonitorArea.Bottom - info.MonitorArea.Top == 0)
        {
          info.MonitorArea = new Interop2.NativeMethods.NativeRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        if (info.WorkArea.Right - info.WorkArea.Left == 0 || info.WorkArea.Bottom - info.WorkArea.Top == 0)
        {
          info.WorkArea = new Interop2.NativeMethods.NativeRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        monitors.Add(info);
        return true;
      });
      Interop2.NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, 0);
      return monitors;
    }

    public static bool IsWindowAtPoint(IntPtr hWnd, Interop2.NativeMethods.NativePoint point)
    {
      var windowAtPoint = Interop2.NativeMethods.WindowFromPoint(point);
      // Compares the root ancestor of whatever lies under the point, so a child control of hWnd
      // still counts as hWnd.
      return Interop2.NativeMethods.GetAncestor(windowAtPoint, 2u) == hWnd; // GA_ROOT
    }

    public static void SetWindowPosition(nint hWnd, int x, int y)
    {
      Interop2.NativeMethods.SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010);
    }
    public static bool IsWindowMinimized(nint hWnd)
    {
      return Interop2.NativeMethods.IsIconic(hWnd) != 0;
    }
    public static bool SetWindowAlwaysOnTop(nint hWnd, bool topMost, int additionalFlags = 0)
    {
      nint insertAfter;
      int numberOfTries;
      if (topMost)
      {
        numberOfTries = 2;
        insertAfter = new IntPtr(-1); // TOPMOST
      }
      else
      {
        numberOfTries = 2;
        insertAfter = new IntPtr(-2); // NO_TOPMOST
      }

      bool allSucceeded = true;
      // SetWindowPos runs twice in both modes; the result is true only if every attempt succeeded,
      // and additionalFlags are ORed into the fixed flags.
      for (int i = 0; i < numberOfTries; i++)
      {
        if (!Interop2.NativeMethods.SetWindowPos(hWnd, insertAfter, 0, 0, 0, 0, (uint)(0x0001 | 0x0002 | 0x0040 | additionalFlags)))
          allSucceeded = false;
      }
      return allSucceeded;
    }
    /// <summary>
    /// Adds or removes the window's taskbar button through the shell's taskbar list; false when
    /// the shell call fails.
    /// </summary>
    public static bool SetTaskbarButtonVisible(nint hWnd, bool visible)
    {
      TaskbarInterop.TaskbarHelper.IShellTaskbar taskbarList = null;
      try
      {
        taskbarList = (TaskbarInterop.TaskbarHelper.IShellTaskbar)new TaskbarInterop.TaskbarHelper.Lcys();
        taskbarList.Initialize();
        if (visible)
          taskbarList.AddTab(hWnd);
        else
          taskbarList.DeleteTab(hWnd);
        return true;
      }
      catch (COMException)
      {
        return false;
      }
      finally
      {
        if (taskbarList != null)
          Marshal.ReleaseComObject(taskbarList);
      }
    }
    public static bool IsBriroTixMost(nint hWnd)
    {
      // Tests bit 8 of the extended style word directly, without the zero check the style helpers
      // use.
      return (Interop2.NativeMethods.GetWindowLong(hWnd, -20) & 8) == 8;
    }
    public static void SetToolWindowStyle(nint hWnd)
    {
      // Unlike AddWindowExStyle, this writes even when the current extended style reads as 0.
      SetWindowExStyle(hWnd, GetWindowExStyle(hWnd) | 0x00000080);
    }
    public static void SetWindowPositionAfter(nint hWnd, nint hWndAfter, int x, int y)
    {
      // SetWindowPos places hWnd just below the window it is given, so passing the window above
      // hWndAfter puts hWnd directly above hWndAfter.
      IntPtr previous = Interop2.NativeMethods.GetWindow(hWndAfter, 3u); // PREV
      Interop2.NativeMethods.SetWindowPos(hWnd, previous, x, y, 0, 0, (0x0001 | 0x0010));
    }
    public static bool PlaceAfterIfChanged(nint hWnd, nint hWndAfter)
    {
      var previous = Interop2.NativeMethods.GetWindow(hWndAfter, 3u);
      // If hWnd is already directly above hWndAfter nothing moves and false is returned, so false
      // means either unchanged or failed.
      if (previous == hWnd) return false;
      return Interop2.NativeMethods.SetWindowPos(hWnd, previous, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }
    public static bool MakeTopMost(nint hWnd)
    {
      return Interop2.NativeMethods.SetWindowPos(hWnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002);
    }
    public static void PlaceAfter(nint hWnd, nint hWndAfter)
    {
      // Same z-order placement as SetWindowPositionAfter, leaving the window's position as it is.
      IntPtr previous = Interop2.NativeMethods.GetWindow(hWndAfter, 3u); // PREV
      Interop2.NativeMethods.SetWindowPos(hWnd, previous, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }
    public static Interop2.NativeMethods.AppBarInfo GetAppBarData(nint hWnd)
    {
      Interop2.NativeMethods.AppBarInfo data = new Interop2.NativeMethods.AppBarInfo();
      // The size field must be filled before the call; the message result is not checked, so after
      // a timeout or failure the returned data holds only the size and defaults.
      data.Size = (uint)Marshal.SizeOf(typeof(Interop2.NativeMethods.AppBarInfo));
      Interop2.NativeMethods.SendAppBarMessageTimeout(hWnd, 831, UIntPtr.Zero, ref data, Interop2.NativeMethods.SendMessageFlags.SMTO_NORMAL, 5000, out UIntPtr result);
      return data;
    }
    public static bool IsTaskbarAutoHidden(nint hWnd)
    {
      uint style = GetWindowStyle(hWnd);
      // A zero style counts as failure, and the window must have at least one of the bits in
      // 655360 before the app bar data is queried.
      if (style == 0) return false;
      if (((style & 655360) == 0)) return false;
      Interop2.NativeMethods.AppBarInfo data = GetAppBarData(hWnd);
      // True when bit 32768 of the third Values entry is clear.
      return ((data.Values[2] & 32768) == 0);
    }
    public static bool IsOverlappingTaskbar(nint hWnd)
    {
      int titleBarHeight;
      Interop2.NativeMethods.WindowPlacementInfo titleBarInfo;
      titleBarInfo = default(Interop2.NativeMethods.WindowPlacementInfo);
      titleBarInfo.Size = Marshal.SizeOf(typeof(Interop2.NativeMethods.WindowPlacementInfo));
      bool hasTitleBarInfo = Interop2.NativeMethods.GetTitleBarInfo(hWnd, ref titleBarInfo);
      if (hasTitleBarInfo)
      {
        // The GetTitleBarInfo height is later scaled by DPI/96, while the caption-button fallback
        // height is used unscaled.
        titleBarHeight = titleBarInfo.TitleBar.Bottom - titleBarInfo.TitleBar.Top;
      }
      else
      {
        Interop2.NativeMethods.NativeRect captionBounds;
        captionBounds = default(Interop2.NativeMethods.NativeRect);
        if (!TryGetCaptionBoundsOfWindow(hWnd, ref captionBounds)) return false;
        titleBarHeight = captionBounds.Bottom - captionBounds.Top;
      }
      // A zero-height title bar returns true without measuring the frame.
      if (titleBarHeight == 0) return true;


      Interop2.NativeMethods.NativeRect frame;
      frame = default(Interop2.NativeMethods.NativeRect);
      if (!GetExtendedFrameBounds(hWnd, ref frame)) return false;
      Interop2.NativeMethods.NativeRect client;
      client = default(Interop2.NativeMethods.NativeRect);
      if (!Interop2.NativeMethods.GetClientRect(hWnd, ref client)) return false;


      double scale = Interop2.NativeMethods.GetDpiForWindow(hWnd) / 96d;
      int clientHeight = client.Bottom - client.Top;
      int frameHeight = frame.Bottom - frame.Top;

      if (hasTitleBarInfo)
      {
        // At 144 DPI a 30-pixel title bar becomes 45; with a 500-high frame and a 470-high client
        // area the non-client height is 30, so 45 > 30 returns true.
        titleBarHeight = (int)(titleBarHeight * scale);
      }

      int nonClientHeight = frameHeight - clientHeight;
      return titleBarHeight > nonClientHeight;
    }
    public static bool DisableNonClientRendering(nint hWnd)
    {
      int value = 1; // DWMNCRP_DISABLED
      // Success means DwmSetWindowAttribute returned 0.
      return Interop2.NativeMethods.DwmSetWindowAttribute(hWnd, 2u, ref value, Marshal.SizeOf<int>(value)) == 0; // DWMWA_NCRENDERING_POLICY
    }
    public static void TrimWorkingSet(string eventName)
    {
      try
      {
        // Asks the OS to trim the current process's working set; failures are logged with
        // eventName and never thrown.
        Interop2.NativeMethods.EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);
      }
      catch (Exception ex)
      {
        logger.WarnMessage(string.Format("Win32Wrapper.FreeMemory: failed to trim process working set (EmptyWorkingSet). Event={0}. {1}", eventName, ex));
      }
    }
    public static bool GetMonitorScale(nint monitor, out double scaleX, out double scaleY)
    {
      scaleX = 1;
      scaleY = 1;
      Interop2.NativeMethods.MonitorInfo info = new Interop2.NativeMethods.MonitorInfo();
      if (!Interop2.NativeMethods.GetMonitorInfo(monitor, info)) return false;
      Interop2.NativeMethods.MonitorInfoEx settings = new Interop2.NativeMethods.MonitorInfoEx();
      // The structure size must be set before EnumDisplaySettings reads mode −1 for the monitor's
      // device name.
      settings.Size = (short)Marshal.SizeOf(typeof(Interop2.NativeMethods.MonitorInfoEx));
      if (!Interop2.NativeMethods.EnumDisplaySettings(info.DeviceName, -1, ref settings)) return false;
      // scaleX is pixel width over monitor-area width and scaleY its reciprocal, both from widths:
      // for a 1920-pixel mode and a 1536-wide area, scaleX = 1.25 and scaleY = 0.8. On failure
      // both stay 1 and false is returned.
      scaleX = (double)settings.PixelWidth / (info.MonitorArea.Right - info.MonitorArea.Left);
      scaleY = (double)(info.MonitorArea.Right - info.MonitorArea.Left) / settings.PixelWidth;
      return true;
    }
    public static bool GetWindowScale(nint hWnd, out double scaleX, out double scaleY)
    {
      // The nearest monitor is used, so a window off every screen still gets a scale.
      return GetMonitorScale(Interop2.NativeMethods.MonitorFromWindow(hWnd, Interop2.NativeMethods.MonitorDefault.MONITOR_DEFAULTTONEAREST), out scaleX, out scaleY);
    }
    public static void SetTemporarilyDisabled(nint hWnd, bool enable)
    {
      if (enable)
      {
        // Make hittestable again
        if (Interop2.NativeMethods.EnableWindow(hWnd, true))
        {
          // EnableWindow returns non-zero when the window was previously disabled, so the marker
          // is removed only after a real re-enable; otherwise the failure is logged and the marker
          // stays.
          Interop2.NativeMethods.RemoveProp(hWnd, "BRIROTIX_PROP_TEMPORARY_DISABLED"); // Remove property
        }
        else
        {
          logger.ErrorAndNotify(string.Format("Unable to enable window again ({0})", hWnd), false);
        }
      }
      else
      {
        // The marker is set before disabling, so IsTemporarilyDisabled can tell this disable apart
        // from others; any non-zero value serves as the marker.
        Interop2.NativeMethods.SetProp(hWnd, "BRIROTIX_PROP_TEMPORARY_DISABLED", new IntPtr(1)); // Remember that the window was temporarilly disabled.
        Interop2.NativeMethods.EnableWindow(hWnd, false);
      }
    }
    public static bool IsTemporarilyDisabled(nint hWnd)
    {
      // Any non-zero property value counts as the marker set by SetTemporarilyDisabled.
      return Interop2.NativeMethods.GetProp(hWnd, "BRIROTIX_PROP_TEMPORARY_DISABLED") != IntPtr.Zero;
    }

    public static void GetWindowBoundsInMonitor(nint hWnd, out int left, out int top, out int right, out int bottom)
    {
      Interop2.NativeMethods.NativeRect extended = default;
      GetExtendedFrameBounds(hWnd, ref extended);
      nint monitor = Interop2.NativeMethods.MonitorFromWindow(hWnd, Interop2.NativeMethods.MonitorDefault.MONITOR_DEFAULTTOPRIMARY);
      Interop2.NativeMethods.MonitorInfo info = new Interop2.NativeMethods.MonitorInfo();
      Interop2.NativeMethods.GetMonitorInfo(monitor, info);
      Interop2.NativeMethods.MonitorInfoEx settings = new Interop2.NativeMethods.MonitorInfoEx();
      settings.Size = (short)Marshal.SizeOf(typeof(Interop2.NativeMethods.MonitorInfoEx));
      Interop2.NativeMethods.EnumDisplaySettings(info.DeviceName, -1, ref settings);
      // The scale maps display-mode pixels to monitor-area units: with PositionX 0, a monitor area
      // starting at 0 that is 1536 wide and a 1920-pixel mode, the scale is 0.8 and an extended
      // Left of 960 becomes 768.
      double scale = (double)(info.MonitorArea.Right - info.MonitorArea.Left) / settings.PixelWidth;
      left = (int)((extended.Left - settings.PositionX) * scale + info.MonitorArea.Left);
      right = (int)((extended.Right - settings.PositionX) * scale + info.MonitorArea.Left);
      top = (int)((extended.Top - settings.PositionY) * scale + info.MonitorArea.Top);
      bottom = (int)((extended.Bottom - settings.PositionY) * scale + info.MonitorArea.Top);
    }



    public static bool IsCenterPointOnWindow(IntPtr hWnd)
    {
      Interop2.NativeMethods.NativeRect rect = default(Interop2.NativeMethods.NativeRect);
      Interop2.NativeMethods.GetWindowRect(hWnd, ref rect);
      // The center uses integer division, so rect (100,100,500,300) gives (300,200); unlike
      // IsWindowAtPoint, the window under that point must be hWnd itself, so a child control there
      // gives false.
      return Interop2.NativeMethods.WindowFromPoint(new Interop2.NativeMethods.NativePoint(rect.Left + (rect.Right - rect.Left) / 2, rect.Top + (rect.Bottom - rect.Top) / 2)) == hWnd;
    }

    public static bool SetAppUserModelId(nint hWnd, string appId)
    {
      PropertyStores.PropertyStoreHelper.IPropertyStore store = null;
      PropertyStores.PropertyStoreHelper.PropVariant value = default(PropertyStores.PropertyStoreHelper.PropVariant);
      try
      {
        store = PropertyStores.PropertyStoreHelper.GetPropertyStore(hWnd);
        // A null store means the window's property store couldn't be obtained, and false is
        // returned without logging.
        if (store == null) return false;
        PropertyStores.PropertyStoreHelper.PropertyKey key = PropertyStores.PropertyStoreHelper.PropertyKey.AppIdKey;
        value = PropertyStores.PropertyStoreHelper.PropVariant.FromString(appId);
        int result = store.SetValue(ref key, ref value);
        if (result != 0)
        {
          logger.ErrorAndNotify(string.Format("SetValue failed: {0}", result), false);
          return false;
        }
        // The value is committed only after SetValue succeeds, and Commit's result decides the
        // return value.
        result = store.Commit();
        return result == 0;
      }
      catch (Exception ex)
      {
        logger.ErrorAndNotify(string.Format("Failed to set AppUserModelId: {0}", ex), false);
      }
      finally
      {
        // Runs on every path: the PropVariant is disposed even when it was never filled, and the
        // COM reference is released whenever one was obtained.
        value.Dispose();
        if (store != null) Marshal.ReleaseComObject(store);
      }
      return false;
    }
    /// <summary>
    /// Sends a message to a window using 'SendMessageTimeout', aborting if the window is hung.
    /// </summary>
    public static void SendMessageWithTimeout(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam, uint timeout = 2000u)
    {
      // Both the message result and the call's return value are ignored; a hung window makes the
      // call give up, while a responsive one can still hold the caller for up to timeout ms.
      Interop2.NativeMethods.SendMessageTimeout(hWnd, message, wParam, lParam, Interop2.NativeMethods.SendMessageFlags.SMTO_ABORTIFHUNG, timeout, IntPtr.Zero);
    }

    /// <summary>
    /// Sequential layout with 4-byte packing makes field order and sizes the native layout, so
    /// fields must not be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NativeSessionInfo
    {
      public int Size;
      public int Type;
      public IntPtr Handle;
      public IntPtr Context;
      public IntPtr Reserved;
      public ShellInfoBlock Header;
    }

    /// <summary>
    /// Same layout rules as NativeSessionInfo, which embeds this struct as its last field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ShellInfoBlock
    {
      public int Size;
      public ShellInfoKind Info;
      public ushort Major;
      public ushort Minor;
      public ushort Build;
      public ushort Revision;
      public IntPtr Reserved;
      public IntPtr Name;
      public IntPtr Publisher;
      public IntPtr ResourceId;
    }

    /// <summary>
    /// Returned by GetTaskbarEdge, which uses Bottom for every failure case.
    /// </summary>
    public enum ScreenEdge
    {
      Left,
      Top,
      Right,
      Bottom
    }

    /// <summary>
    /// The hardware parts ComputeMachineFingerprint reads; Default leaves out the drive serials,
    /// which change whenever a drive is added or removed.
    /// </summary>
    [Flags]
    public enum FingerprintOptions
    {
      MainBoard = 1,
      Processor = 2,
      LogicalDrives = 4,
      Default = MainBoard | Processor
    }

    /// <summary>PACKAGE_FILTER_* flags of GetPackageInfo.</summary>
    [Flags]
    public enum PackageFilter : uint
    {
      Head = 0x10,
      Direct = 0x20,
      Resource = 0x40,
      Bundle = 0x80
    }

    /// <summary>APPX_PACKAGE_ARCHITECTURE, the processor field of ShellInfoBlock (PACKAGE_ID).</summary>
    public enum ShellInfoKind
    {
      X86 = 0,
      Arm = 5,
      X64 = 9,
      Neutral = 11,
      Arm64 = 12
    }

    /// <summary>The desktop windows GetDesktopHandle finds.</summary>
    public enum DesktopHandleKind
    {
      Shell,
      Worker,
      DefView,
      ListView
    }

    /// <summary>
    /// Member order in these COM interfaces fixes their vtable slots, so members must not be
    /// reordered.
    /// </summary>
    [ComImport]
    [Guid("9EB8A55A-F04B-4D0D-808D-686185D4847A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemEnumerator
    {
      IShellLookup GetCurrent();

      bool HasCurrent();

      bool MoveNext();
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("5DA89BF4-3773-46BE-B650-7E744863B7E8")]
    internal interface IShellLookup
    {
      /// <summary>
      /// PreserveSig returns the raw HRESULT instead of throwing, so callers must check the int.
      /// </summary>
      [PreserveSig]
      int Lookup([MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] out string value);
    }

    [ComImport]
    [Guid("03FAF64D-F26F-4B2C-AAF7-8FE7789B8BCA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellPropertyStore
    {
      [PreserveSig]
      int IsPropertySet([MarshalAs(UnmanagedType.LPWStr)] string name, out bool isSet);

      [PreserveSig]
      int ReadProperty([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] out string value);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("4E1BD148-55A0-4480-A3D1-15544710637C")]
    private interface IShellItemCollection
    {
      /// <summary>
      /// Placeholder members reserve vtable slots so the methods after them bind to the right
      /// native entries.
      /// </summary>
      [SpecialName]
      void _VtblGap0_1();

      IShellPropertyStore GetPropertyStore();

      [SpecialName]
      void _VtblGap1_5();

      IShellItemEnumerator EnumerateItems();
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("BEB94909-E451-438B-B5A7-D79E767B75D8")]
    private interface IShellStreamOpener
    {
      /// <summary>
      /// The placeholder keeps OpenStream at its native vtable position.
      /// </summary>
      [SpecialName]
      void _VtblGap0_2();

      IShellItemCollection OpenStream(System.Runtime.InteropServices.ComTypes.IStream stream);
    }
  }
}
