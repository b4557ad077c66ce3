namespace BriroTix.Web {
    public static class UserAgentProvider {
        public static string GetUserAgent() {
            // The two parts are joined with a hyphen. TrialApi and ApiClient send this same value.
            return AppCore.ShellApplication.GetAppName() + "-" + AppCore.ShellApplication.GetAppManager().GetVersionText();
        }
    }
}
