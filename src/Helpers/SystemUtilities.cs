/*
 * Collects process-level helpers: polling a condition with a timeout, extending the PATH variable
 * of the current process, comparing two files by length and content, copying a directory tree, and
 * detecting Windows 11 from the registry build number. The Windows 11 answer is cached in a static
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Helpers
{
    public class SystemUtilities
    {
        /// <summary>
        /// A helper method that waits up to some amount of time for the given condition to be fulfilled
        /// </summary>
        /// <param name="condition">The condition to wait for</param>
        /// <param name="waitMillis">How many maximum milliseconds to wait</param>
        /// <returns>True if the condition was fulfilled, false if we timed out.</returns>
        public static bool WaitUntil(Func<bool> condition, int waitMillis = 5000)
        {
            // Polls on the calling thread with 50 ms sleeps, so it blocks for up to about
            // waitMillis plus 50 ms. With waitMillis 100, the condition is checked at 0, 50, 100
            // and 150 ms. If it is still false at 150, the result is false.
            int waitTimer = 0;
            bool fulfilled;
            while (!(fulfilled = condition()) && waitTimer <= waitMillis)
            {
                Thread.Sleep(50);
                waitTimer += 50;
            }
            return fulfilled;
        }
        /// <summary>
        /// Appends the given paths to the PATH environment variable of this process
        /// </summary>
        /// <param name="paths">The paths to append</param>
        public static void AppendToPath(IEnumerable<string> paths)
        {
            // The current PATH comes first, or an empty string if it is unset, followed by the
            // given paths in order, joined with the platform path separator. Only this process's
            // environment changes.
            var filteredPaths = new[] { Environment.GetEnvironmentVariable("PATH") ?? string.Empty }.Concat(paths); 
            string value = string.Join(Path.PathSeparator.ToString(),filteredPaths);
            Environment.SetEnvironmentVariable("PATH", value);
        }
        /// <param name="file1">Path to primary file</param>
        /// <param name="file2">Path to secondary file</param>
        public static bool AreFilesEqual(string file1, string file2)
        {
            FileInfo fileInfo1 = new(file1), fileInfo2 = new(file2);
            // FileInfo.Length throws FileNotFoundException if either file is missing. Different
            // lengths return false without opening either file.
            if (fileInfo1.Length != fileInfo2.Length)
                return false;
            // Two paths with the same full path, ignoring case, count as equal without reading any
            // content.
            if (string.Equals(fileInfo1.FullName, fileInfo2.FullName, StringComparison.OrdinalIgnoreCase))
                return true;
            // This is the number of 8-byte blocks, rounded up. A 20-byte file gives 3 reads; the
            // last fills only 4 bytes of each buffer, while the other 4 keep the previous block's
            // bytes, which already matched.
            int bytesRead = (int)Math.Ceiling((double)fileInfo1.Length / 8);
            using (FileStream fs1 = fileInfo1.OpenRead())
            using (FileStream fs2 = fileInfo2.OpenRead())
            {
                byte[] one = new byte[8], two = new byte[8];
                for (int i = 0; i < bytesRead; i++)
                {
                    fs1.Read(one, 0, 8);
                    fs2.Read(two, 0, 8);
                    // Each block is compared as one 64-bit integer rather than byte by byte.
                    if (BitConverter.ToInt64(one, 0) != BitConverter.ToInt64(two, 0))
                        return false;
                }
            }
            return true;
        }

        /// <param name="source">The path to get the source folder</param>
        /// <param name="destination">The path to get the destination folder</param>
        /// <param name="recursive">Whether to do a recursive copy</param>
        public static bool CopyDirectory(string source, string destination, bool recursive = true)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(source);

            // Check if the source directory exists
            if (!dir.Exists)
                return false;

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destination);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destination, file.Name);
                // Because overwrite is false, an existing target file makes CopyTo throw an
                // IOException. Copying stops there, and whatever was already copied is left in
                // place.
                file.CopyTo(targetFilePath, false);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (!recursive)
                return true;
            // Iterating the listing taken before the destination was created means a destination
            // inside the source is not copied into itself.
            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destination, subDir.Name);
                // The nested call's result is ignored, since each subdirectory came from a listing
                // of existing directories.
                CopyDirectory(subDir.FullName, newDestinationDir, recursive);
            }
            return true;
        }

        /// <summary>
        /// Whether the system is Windows 11, based on the build number in the registry
        /// </summary>
        public static bool IsWindows11()
        {
            if (isWin11 != null)
                return isWin11.Value;

            try
            {
                // Build numbers of 22000 and above count as Windows 11, so 19045 gives false and
                // 22631 gives true.
                using var versionKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                int major = int.Parse((string)versionKey.GetValue("CurrentBuild"));
                isWin11 = major >= 22000;
            }
            catch (Exception e)
            {
                // A missing key, a missing value or an unparsable build makes the method log the
                // exception and assume Windows 11. That answer is cached like a real one.
                logger.ErrorException(e);
                isWin11 = true;
            }
            return isWin11.Value;
        }

        static private Logging.AppLogger logger = new Logging.AppLogger("D0W9J");
        /// <summary>
        /// This is null until the first call; after that, every call returns the cached value.
        /// </summary>
        static bool? isWin11 = null;
    }
}
