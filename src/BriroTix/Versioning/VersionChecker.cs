using System;
using BriroTix.Logging;

namespace BriroTix.Versioning
{
	public class VersionChecker
	{
		private static readonly AppLogger LOG = new AppLogger("UI9LU");

		public static bool IsNewerVersion(Version currentVersion, string latestVersion)
		{
			// Only Major.Minor.Build are compared, and Revision is ignored.
			return IsNewerVersion($"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}", latestVersion);
		}

		public static bool IsNewerVersion(string currentVersion, string latestVersion)
		{
			// Removes every "v" and "-beta", so "v1.2.3-beta" becomes "1.2.3".
			latestVersion = latestVersion.Replace("v", "");
			latestVersion = latestVersion.Replace("-beta", "");
			string[] latestParts = latestVersion.Split('.');
			string[] currentParts = currentVersion.Split('.');
			for (int i = 0; i < latestParts.Length; i++)
			{
				if (i + 1 > 3)
				{
					return false;
				}

				if (!int.TryParse(latestParts[i], out int latest))
				{
					return false;
				}

				string currentPart = i < currentParts.Length ? currentParts[i] : "0";
				if (!int.TryParse(currentPart, out int current))
				{
					LOG.Error("Failed to parse sub version from " + currentVersion + ". Sub version: " + currentPart);
					return false;
				}

				if (current != latest)
				{
					// The first differing part decides. For example, 1.10.0 is newer than 1.9.5.
					return latest > current;
				}
			}

			return false;
		}
	}
}
