using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using BriroTix;
using Results;
using XPmc;
using oPm4;

namespace Updating
{
    /// <summary>
    /// Update checks plus store license and trial state; IsWPFUpdater and IsAppxUpdater tell
    /// callers which update path this implementation uses.
    /// </summary>
    public interface IUpdater
    {
        #region Properties

        bool IsEnabled { get; }

        /// <summary>
        /// Has a setter, so code outside the implementation can change the in-progress state.
        /// </summary>
        bool IsChecking { get; set; }

        /// <summary>
        /// Nullable, so the absence of a check result is representable.
        /// </summary>
        LPmB? LastCheckResult { get; }

        bool IsNewVersionAvailable { get; }

        string LatestVersion { get; }

        bool IsWPFUpdater { get; }

        bool IsAppxUpdater { get; }

        bool IsStoreCode { get; }

        bool IsStoreProperties { get; }

        bool IsStoreLicenseLoaded { get; }

        /// <summary>
        /// Nullable, so an unknown date is representable instead of a default date.
        /// </summary>
        DateTime? StoreBasedPseudoInstallDate { get; }

        bool IsStoreBasedPseudoInstall { get; }

        int StoreBasedCurrentDaysLeftTrial { get; }

        int StoreBasedDaysTotalTrial { get; }

        /// <summary>
        /// Check this before using the trial day counts, which are plain ints with no value meaning
        /// unavailable.
        /// </summary>
        bool IsStoreBasedTrialInfoAvailable { get; }

        int StoreBasedDaysUsedTrial { get; }

        int StoreBasedDaysLeftGrace { get; }

        bool IsStoreBasedDuringTrial { get; }

        bool IsStoreBasedExpiredTrial { get; }

        bool IsStoreBasedTakeover { get; }

        bool IsStoreBasedPro { get; }

        bool IsStoreBasedLicensed { get; }

        bool IsStoreBasedSubscription { get; }

        bool IsStoreBasedOffline { get; }

        /// <summary>
        /// Setting this replaces the callback rather than adding one; the bool is passed on each
        /// invocation.
        /// </summary>
        Action<bool> ActionComprehensiveCheckForNewUpdate { get; set; }
        #endregion //Properties

        #region Methods

        Task<CPmD> DownloadLatestVersionInfoAsync();

        void SchedulePSTask();

        /// <summary>
        /// Checks if Updater can be safely used and correctly, and displays an error message if not.
        /// </summary>
        /// <param name="ownerWin"> Owner window for a possible error message box. Can be <c>null</c> to have no owner.</param>
        /// <returns>Whether Updater can be used.</returns>
        Task<MethodResult<bool>> ConditionCheck(Window ownerWin = null);

        /// <summary>
        /// Both remembered choices come back through out parameters, so both are always assigned.
        /// </summary>
        void GetUpdaterCfg(out bool rememberedIgnoreUpdate, out bool rememberedIgnoreBeta);

        /// <summary>
        /// Store counterpart of ConditionCheck; ownerWin may be null for no owner.
        /// </summary>
        Task<MethodResult<bool>> StoreConditionCheck(Window ownerWin = null);

        /// <summary>
        /// Checks for new versions and handles the associated actions, like prompting the User and optionally installing the new version.
        /// </summary>
        void CheckForNewVersion(string source, bool silent, Action actionFinished = null, Action<LPmB?> actionResult = null);

        /// <summary>
        /// The caller supplies both the retry action and the message callback, so it decides how a
        /// failure is retried and shown.
        /// </summary>
        void HandleErrorMessage(string message, Action actionRetry, Action<string> actionErrorMessage);

        /// <summary>
        /// (Fire and forget.) Checks for new versions and handles the associated actions, like prompting the User and optionally installing the new version.
        /// </summary>
        Task CheckForNewVersionFaF();

        /// <summary>
        /// (Fire and forget.) Checks for new versions and handles the associated actions, like prompting the User and optionally installing the new version.
        /// </summary>
        void CheckForNewVersionOnStartupFaF();

        /// <summary>
        /// Opens a new window to edit the Updater configuration.
        /// </summary>
        /// <param name="w">The parent <see cref="Window"/>. Can be set to 'null' for no parent.</param>
        /// <param name="closingAction">Will be called when the newly created Updater configuration window gets closed. May be 'null' if not needed.</param>
        Task OpenUpdaterConfigWin(Window w, string title, Action closingAction = null);

        /// <summary>
        /// The revert action for IgnoreUpdate.<br/>
        /// </summary>
        Task DoSaveIgnoreUpdate();

        /// <summary>
        /// The bool result reports the activation outcome; false is a normal return, not an
        /// exception.
        /// </summary>
        Task<bool> DoStoreBasedProActivate();


        #endregion // Methods
    }
}
