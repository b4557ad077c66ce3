/*
 * Decides whether a version string is newer than the current version by comparing at most the
 * major, minor and build parts numerically.
 */
using System;
using Logging;

namespace VersionCheck
{
    /// <summary>
    /// Compares version numbers of the form "major.minor.build".
    /// </summary>
    public class VersionComparer
    {
        /// <summary>
        /// Whether the given version string is newer than the given version
        /// </summary>
        public static bool IsNewerThanVersion(Version current, string other)
        {
            // Only major, minor and build of current are used; its revision never takes part.
            return IsNewerVersionString($"{current.Major}.{current.Minor}.{current.Build}", other);
        }

        /// <summary>
        /// Whether the candidate version string (optionally prefixed with "v" or suffixed with "-beta") is newer than the current one.
        /// Only the first three parts are compared.
        /// </summary>
        public static bool IsNewerVersionString(string current, string candidate)
        {
            // Every "v" and every "-beta" is removed, so "v1.3.0-beta" becomes "1.3.0".
            candidate = candidate.Replace("v", "");
            candidate = candidate.Replace("-beta", "");
            string[] candidateParts = candidate.Split('.');
            string[] currentParts = current.Split('.');
            for (int i = 0; i < candidateParts.Length; i++)
            {
                if (i + 1 > 3)
                    return false;
                if (!int.TryParse(candidateParts[i], out int candidateNumber))
                    return false;
                string currentPart = i < currentParts.Length ? currentParts[i] : "0";
                if (!int.TryParse(currentPart, out int currentNumber))
                {
                    logger.ErrorAndNotify("Failed to parse sub version from " + currentPart + ". Sub version: " + currentPart, false);
                    return false;
                }
                // The first differing part decides the result; equal parts move on to the next
                // one.
                if (currentNumber != candidateNumber)
                    return candidateNumber > currentNumber;
            }
            return false;
        }

        private static readonly AppLogger logger = new AppLogger("UI9LU");
    }
}
