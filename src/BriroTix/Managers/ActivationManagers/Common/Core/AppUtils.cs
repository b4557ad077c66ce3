using System;
using System.Reflection;
using System.Security.Principal;

namespace BriroTix.Managers.ActivationManagers.Common.Core
{
    public class AppUtils
    {
        private DateTime? versionTime;
        private bool? isAdmin;

        public DateTime GetVersionTime() => LoadVersionTime();

        /// <summary>
        /// Read once per instance. If the attribute or its A8E is missing, it throws and caches
        /// nothing, so every call throws again.
        /// </summary>
        private DateTime LoadVersionTime()
        {
            if (!versionTime.HasValue)
            {
                var customAttribute = Assembly.GetEntryAssembly().GetCustomAttribute<j8b.x8o>();

                if (customAttribute is null) throw new Exception("Version time not defined");
                if (customAttribute.A8E == null) throw new Exception("Version time not defined");


                versionTime = customAttribute.A8E;
            }

            return versionTime.Value;
        }

        public bool GetIsAdmin() => LoadIsAdmin();

        private bool LoadIsAdmin()
        {
            // Cached per instance; a new AppUtils queries the current token again.
            if (!isAdmin.HasValue)
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }

            return isAdmin.Value;
        }
    }
}
