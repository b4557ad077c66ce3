/*
 * Reports the build time from the entry assembly's ReleaseDateAttribute and whether the process
 * runs as an administrator. Each value is computed on first call and cached per VersionInfo
 * instance.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using BuildInfo;

namespace AppEnvironment
{
    public class VersionInfo
    {
        private DateTime? _cachedBuildDateTime = null;
        private bool? _cachedIsRunningAsAdmin = null;

        public DateTime GetVersionTime()
        {
            return BuildDateTimeUtcInner();
        }

        public bool IsAdministrator()
        {
            return IsRunningAsAdminInner();
        }

        private DateTime BuildDateTimeUtcInner()
        {
            // cache result
            if (_cachedBuildDateTime == null)
            {
                ReleaseDateAttribute releaseDateAttribute =
                    Assembly.GetEntryAssembly().GetCustomAttribute<ReleaseDateAttribute>();

                // Throw if version time is not defined
                if (releaseDateAttribute == null)
                {
                    // Nothing is cached on failure, so every call throws again while the attribute
                    // is missing.
                    throw new Exception("Version time not defined");
                }

                _cachedBuildDateTime = releaseDateAttribute.ReleaseDate; // cache it
            }

            return _cachedBuildDateTime.Value;
        }


        bool IsRunningAsAdminInner()
        {
            if (_cachedIsRunningAsAdmin == null)
            {
                // Checks the current process token; under UAC, a non-elevated administrator
                // account reports false.
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                _cachedIsRunningAsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            return _cachedIsRunningAsAdmin.Value;
        }
    }
}
