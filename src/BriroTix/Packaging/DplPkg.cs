using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using B40s;
using B4WF;
using n4W3;

namespace BriroTix.Packaging
{
	public class DplPkg
	{
		/// <summary>
		/// The error returned when the process has no package identity.
		/// </summary>
		private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

		// https://learn.microsoft.com/en-us/windows/win32/api/appmodel/nf-appmodel-getcurrentpackagefullname
		// https://learn.microsoft.com/en-us/windows/win32/appxpkg/how-to-determine-if-a-win32-app-is-running-in-a-container
		[DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool DestroyIcon(IntPtr hIcon);
		
		/// <summary>
		/// The first call with zero length reports the required length, and the second fills the
		/// buffer. Any result other than the no-package error counts as packaged.
		/// </summary>
		public static bool IS_DPL_PKG()
		{
			if (IS_OS_WITHOUT_DPL_PKG())
			{
				return false;
			}
			
			int packageFullNameLength = 0;
			StringBuilder packageFullName = new StringBuilder(0);
			
			GetCurrentPackageFullName(ref packageFullNameLength, packageFullName);
			
			packageFullName = new StringBuilder(packageFullNameLength);
			
			return GetCurrentPackageFullName(ref packageFullNameLength, packageFullName) != APPMODEL_ERROR_NO_PACKAGE;
		}

		public static bool IS_OS_WITHOUT_DPL_PKG()
		{
			// Windows 7 (NT 6.1)
			// Windows 8 (NT 6.2)
			// Windows 8.1 (NT 6.3)
			// Windows 10 (NT 10.0)

			int major = Environment.OSVersion.Version.Major;
			int minor = Environment.OSVersion.Version.Minor;
			// Example: 6.1 gives 6.1 and counts as lacking packages, while 6.2 and 10.0 do not.
			double version = major + minor / 10.0;
			return version <= 6.1;
		}

		public static string GET_DPL_PKG_VERSION(Windows.ApplicationModel.Package package)
		{
			Windows.ApplicationModel.PackageVersion version = package.Id.Version;
			return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
		}

		/// <summary>
		/// Package.Current throws when the process has no package identity.
		/// </summary>
		public static string GET_DPL_PKG_CURRENT_VERSION()
		{
			return GET_DPL_PKG_VERSION(Windows.ApplicationModel.Package.Current);
		}
		
		/// <summary>
		/// Returns the process id of the first child window owned by a different process, or 0 when
		/// there is none.
		/// </summary>
		public static int FIND_PKG_PID_BY_HWND(IntPtr hWnd)
		{
			ChildProcessFinder finder = new ChildProcessFinder();
			finder.FoundProcessId = 0;
	
			// PID процесса, которому принадлежит окно
			a4WH.i4as(hWnd, out finder.SourceProcessId);
	
			// Ищем дочернее окно, принадлежащее другому процессу
			a4WH.m4SL(hWnd, new a4WH.C47T(finder.ContinueIfSameProcess), IntPtr.Zero);
			return (int)finder.FoundProcessId;
		}

		public static Icon? GET_DPL_PKG_ICON_OF(o40E? info)
		{
			try
			{
				if (info == null)
				{
					return null;
				}
        
				if (info.Logo == null)
				{
					return null;
				}

				// Converts DPI to a scale percentage. For example, 144 gives 144 / 96 × 100 = 150.
				int dpi = (int)Math.Round((W4WA.Dpi / 96.0) * 100.0);
				if (dpi <= 0)
				{
					return null;
				}
        
				string ext = Path.GetExtension(info.Logo);
				string iconWithoutExt = info.Logo.Substring(0, info.Logo.Length - ext.Length);

				// Rounds down to a multiple of 50, matching the scale-N file suffixes. For
				// example, 175 becomes 150 and 125 becomes 100.
				if (dpi % 50 != 0)
				{
					dpi -= dpi % 50;
				}

				string? iconPath = null;
				
				// Сначала ищем иконку исходя из разрешения экрана к меньшему разрешению
				while (dpi >= 100)
				{
					// For example, Logo "Assets\Logo.png" at 150 looks for
					// "Assets\Logo.scale-150.png", then scale-100.
					string scaled = $"{iconWithoutExt}.scale-{dpi}{ext}";
					string scaledPath = Path.Combine(info.Path, scaled);
					if (File.Exists(scaledPath))
					{
						iconPath = scaledPath;
						break;
					}

					dpi -= 50;
				}

				// Если не нашли к меньшему разрешению, ищем к большему
				if (iconPath == null)
				{
					dpi = 100;
					// The upward search tries every scale from 100 to 800 in steps of 50.
					while (dpi <= 800)
					{
						string scaled = $"{iconWithoutExt}.scale-{dpi}{ext}";
						string scaledPath = Path.Combine(info.Path, scaled);
						if (File.Exists(scaledPath))
						{
							iconPath = scaledPath;
							break;
						}

						dpi += 50;
					}
				}
				
				// Если иконку не нашли, возвращаем null
				if (iconPath == null)
				{
					return null;
				}
				
				using (Bitmap image = new Bitmap(iconPath))
				{
					IntPtr hIcon = image.GetHicon();
					try
					{
						using (Icon temp = Icon.FromHandle(hIcon))
						{
							return (Icon)temp.Clone();
						}
					}
					finally
					{
						DestroyIcon(hIcon);
					}
				}
			}
			catch (Exception)
			{
			}
			
			return null;
		}

		public static Icon? GET_DPL_PKG_ICON_BY_HWND(IntPtr hWnd)
		{
			try
			{
				int pid = FIND_PKG_PID_BY_HWND(hWnd);
				if (pid <= 0)
				{
					return null;
				}

				return GET_DPL_PKG_ICON_OF(o40E.c40M(pid));
			}
			catch (Exception)
			{
			}
			
			return null;
		}

		private sealed class ChildProcessFinder
		{
			public uint SourceProcessId;
			public uint FoundProcessId;

			/// <summary>
			/// Returning false stops the enumeration at the first child from another process.
			/// </summary>
			internal bool ContinueIfSameProcess(IntPtr childHwnd, IntPtr param)
			{
				a4WH.i4as(childHwnd, out uint childProcessId);
				if (SourceProcessId == childProcessId)
				{
					return true;
				}

				FoundProcessId = childProcessId;
				return false;
			}
		}
	}
}
