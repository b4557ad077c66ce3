using System;
using Directions;
using Monitors;
using Windows.Graphics.Display.Core;
using BriroTix;

namespace AutoMove
{
    /// <summary>
    /// Extends IDisposable, so whoever holds an instance must dispose it when done.
    /// </summary>
    public interface IAutoMover : IDisposable
    {
        #region Properties

        bool IsAutoMoveInitialized { get; }
        bool IsMinMoveCheckerRunning { get; }
        #endregion // Properties

        #region Methods

        void InitAutoMoveWithCurrentPos();
        void PreInitAutoMoveXY();
        void PurgeOldMoveToEdgesList();
        /// <summary>
        /// Returns a position that the other overload accepts, so computing and applying a move can
        /// happen separately.
        /// </summary>
        ScreenPositioning.WpfScreenElement MoveToMonitorCurrentRelativeLocation(IMonitorPreference m, VirtualPositioning.IVirtualPosition vP, IntPtr win, int defaultVirtualXSize, int defaultVirtualYSize);
        void MoveToMonitorCurrentRelativeLocation(ScreenPositioning.WpfScreenElement p);
        void DetachMonitor();
        void TryMoveToMonitorCurrentRelativeLocationLeft();
        void TryMoveToMonitorCurrentRelativeLocationRight();
        void ClearToMoveClosestDirs();
        void AttachMonitor(IMonitorPreference m);
        /// <summary>
        /// The window is set from an item but cleared and updated by handle.
        /// </summary>
        void SetWindow(WindowManagement.ManagedWindow newItem);
        void ClearWindow(IntPtr hWnd);
        void UpdateWindow(IntPtr hWnd);
        #endregion // Methods
    }
}
