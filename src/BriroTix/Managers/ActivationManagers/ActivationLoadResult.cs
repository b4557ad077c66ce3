/*
 * Result of loading the activation state (obfuscated U4Ob), returned by
 * IMonitorWindow.LoadSettingsAsync and read by ShellApplication at startup.
 */
namespace Monitoring
{
    public class ActivationLoadResult
    {
        private bool isSuccessful;
        private bool isChanged;
        private bool isTrialExpired;
        private bool isIgnored;
        private string errorMessage;

        public bool IsSuccessful() => isSuccessful;
        public void SetSuccessful(bool value) => isSuccessful = value;

        /// <summary>The activation state changed while loading (for example a trial was registered).</summary>
        public bool IsChanged() => isChanged;
        public void SetChanged(bool value) => isChanged = value;

        public bool IsTrialExpired() => isTrialExpired;
        public void SetTrialExpired(bool value) => isTrialExpired = value;

        /// <summary>The load was handled elsewhere; the caller shows nothing.</summary>
        public bool IsIgnored() => isIgnored;
        public void SetIgnored(bool value) => isIgnored = value;

        public string GetErrorMessage() => errorMessage;
        public void SetErrorMessage(string value) => errorMessage = value;
    }
}
