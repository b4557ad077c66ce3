using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using BriroTix.Logging;

namespace BriroTix.Utils
{
	public class SomeFuncs
	{
		/// <summary>
		/// Checks about every 50 ms and counts only sleep time, not time spent in action, so the
		/// real wait can exceed timeoutMs.
		/// </summary>
		public static bool WAIT_TO_TRUE(Func<bool> action, int timeoutMs = 5000)
		{
			int N = 0;
			while (!action() && N <= timeoutMs)
			{
				Thread.Sleep(50);
				N += 50;
			}
			
			return N <= timeoutMs;
		}

		public static void ADD_TO_PATH(IEnumerable<string> addToPathPaths)
		{
			char pathSeparator = Path.PathSeparator;
			// The new paths go after the existing PATH and affect only this process and processes
			// it starts.
			string envPaths = string.Join(pathSeparator.ToString(), new[] { Environment.GetEnvironmentVariable("PATH") ?? string.Empty }.Concat(addToPathPaths));
			Environment.SetEnvironmentVariable("PATH", envPaths);
		}

		public static bool FILES_EQUALS(string file1, string file2)
		{
			FileInfo info1 = new FileInfo(file1);
			FileInfo info2 = new FileInfo(file2);
			
			// FileInfo.Length throws FileNotFoundException if either file is missing.
			if (info1.Length != info2.Length)
			{
				return false;
			}

			if (string.Equals(info1.FullName, info2.FullName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			
			// The files are compared in 8-byte blocks. A 20-byte file takes 3 reads.
			int iterationCount = (int)Math.Ceiling(info1.Length / (double)sizeof(Int64));

			using (FileStream fileStream1 = info1.OpenRead())
			using (FileStream fileStream2 = info2.OpenRead())
			{
				byte[] bytes1 = new byte[sizeof(Int64)];
				byte[] bytes2 = new byte[sizeof(Int64)];
				
				for (int i = 0; i < iterationCount; i++)
				{
					fileStream1.Read(bytes1, 0, sizeof(Int64));
					fileStream2.Read(bytes2, 0, sizeof(Int64));

					if (BitConverter.ToInt64(bytes1, 0) != BitConverter.ToInt64(bytes2, 0))
					{
						return false;
					}
				}
			}
	
			return true;
		}

		public static string IMAGE_TO_BASE64(Bitmap image)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			using (Bitmap scaled = new Bitmap(image))
			{
				// JPEG encoding is lossy and has no alpha channel.
				scaled.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Returns false only when the top source folder is missing. An existing destination file
		/// makes CopyTo throw IOException.
		/// </summary>
		public static bool СКОПИРОВАТЬ_ПАПКУ(string sourceDirName, string destDirName, bool copySubDirs = true)
		{
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			if (!dir.Exists)
			{
				return false;
			}

			// Subfolders are listed before the destination is created, so a destination inside the
			// source is not copied into itself.
			DirectoryInfo[] dirs = dir.GetDirectories();
			Directory.CreateDirectory(destDirName);

			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string path = Path.Combine(destDirName, file.Name);
				file.CopyTo(path, false);
			}

			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string path = Path.Combine(destDirName, subdir.Name);
					СКОПИРОВАТЬ_ПАПКУ(subdir.FullName, path, copySubDirs);
				}
			}

			return true;
		}

		private static readonly AppLogger LOG = new AppLogger("D0W9J");
		private static bool? _isWin11;
		
		/// <summary>
		/// The result is cached after the first call. A registry or parse failure is logged, and
		/// Windows 11 is assumed and cached.
		/// </summary>
		public static bool IS_WINDOWS_11()
		{
			if (_isWin11 != null)
			{
				return _isWin11 == true;
			}
			
			try
			{
				string version;
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				{
					version = (string)registryKey.GetValue("CurrentBuild");
				}
				int build = int.Parse(version);
				
				// https://geekrewind.ca/windows-10-vs-windows-11-build-numbers/
				_isWin11 = build >= 22000;
			}
			catch (Exception e)
			{
				LOG.Error(e);
				_isWin11 = true;
			}

			return _isWin11 == true;
		}
	}
}
