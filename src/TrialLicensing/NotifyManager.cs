/*
 * The shell's trial-check notifications as TrialModeManager reaches them.
 */
using AppCore;

namespace ActivationNotifications
{
    public static class NotifyManager
    {
        /// <summary>
        /// Has the shell restart its hourly trial check for the current state; with
        /// callEventHandlers false the state counts as unchanged, so nothing is announced.
        /// </summary>
        public static void ResetTrialActivationCheck(bool callEventHandlers) => ShellApplication.GetAppInstance()?.ShowActivationNotification(callEventHandlers);
    }
}
