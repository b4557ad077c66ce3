/*
 * The app package behind a process: its family name (the key that groups the windows of one
 * packaged app), install folder and logo file. Null for a process without package identity.
 */
using System.Linq;
using Windows.Management.Deployment;
using Windows.System.Diagnostics;

namespace PackageInterop
{
    public class AppInfo
    {
        private readonly string familyName;

        public string Path { get; }

        public string Logo { get; }

        private AppInfo(string familyName, string path, string logo)
        {
            this.familyName = familyName;
            Path = path;
            Logo = logo;
        }

        public string GroupKey() => familyName;

        public static AppInfo FromProcessId(int processId)
        {
            ProcessDiagnosticInfo process = ProcessDiagnosticInfo.TryGetForProcessId((uint)processId);
            if (process == null || !process.IsPackaged)
                return null;
            Windows.ApplicationModel.AppInfo app = process.GetAppDiagnosticInfos().FirstOrDefault()?.AppInfo;
            if (app == null)
                return null;
            Windows.ApplicationModel.Package package = new PackageManager().FindPackagesForUser(string.Empty, app.PackageFamilyName).FirstOrDefault();
            return new AppInfo(app.PackageFamilyName, package?.InstalledLocation.Path, package?.Logo?.LocalPath);
        }
    }
}
