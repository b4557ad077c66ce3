using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Unclassified.TxLib;

namespace Session
{
    /// <summary>
    /// License, trial, beta and feature state of the running app, plus startup, shutdown and in-app
    /// message handling.
    /// </summary>
    public interface IAppSession
    {
        #region Properties

        bool IsWPLFilePersistent { get; }
        bool IsRegistered { get; }
        string LicenseName { get; }
        bool HeartbeatShown { get; }
        bool IsPro { get; }
        bool IsTrial { get; }
        bool IsTrialExpired { get; }
        bool IsBetaJoined { get; }
        string LicenseType { get; }
        string LicenseId { get; }
        DateTime InstallDate { get; }
        string MachineId { get; }
        bool IsFeatureEnabled { get; }

        #endregion // Properties

        #region Methods

        bool CheckActivation();

        bool SaveFeat(bool value, bool forceNow);

        bool SaveBetaJoin(bool value);

        /// <summary>
        /// The nullable result gives three outcomes: true, false or null.
        /// </summary>
        Task<bool?> ShowHeyYouSplash(Window hostWin, bool allowDelay);

        /// <summary>
        /// Same as the two-argument overload plus a force flag.
        /// </summary>
        Task<bool?> ShowHeyYouSplash(Window hostWin, bool allowDelay, bool force);

        void Shutdown();

        void Initialize();

        Task<bool> Applause(Window ownerWin);
        
        Process GGLetsGo(string initialMessage);

        void HandleInappMsgs();

        void ShuttingItDown();
        #endregion// Methods
    }
}
