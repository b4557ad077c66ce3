using System;
using System.Collections.Generic;
using Locations;
using Directions;

namespace Monitors
{
    /// <summary>
    /// Placement rules for one monitor: target monitor, preferred side, directions in priority
    /// order, and a priority among several preferences.
    /// </summary>
    public interface IMonitorPreference
    {
        #region Properties

        /// <summary>
        /// Returns the handle of the monitor that this <see cref="IMonitorPreference"/> refers to.
        /// </summary>
        IntPtr TargetMonitorHandle { get; }

        /// <summary>
        /// Returns information on the monitor that this <see cref="IMonitorPreference"/> refers to.
        /// </summary>
        Interop2.NativeMethods.MonitorInfo TargetMonitorInfoEx { get; }

        /// <summary>
        /// Returns a preference where a window shall be positioned in.
        /// </summary>
        PreferredSide PreferredLocation { get; }

        /// <summary>
        /// Returns what directions should be used in what order.
        /// </summary>
        List<Direction> DirectionPriorities { get; }
        /// <summary>
        /// Defines whether min move mode is enabled.
        /// </summary>
        bool MinMoveMode { get; }
        /// <summary>
        /// Returns the priority of this monitor preference.
        /// </summary>
        int Priority { get; }
        #endregion // Properties

        #region Methods

        /// <summary>
        /// EnsureInitMoveMode and UnInitAutoMove are the setup and teardown pair for this
        /// preference.
        /// </summary>
        void EnsureInitMoveMode();
        void UnInitAutoMove();

        #endregion // Methods
    }
}
