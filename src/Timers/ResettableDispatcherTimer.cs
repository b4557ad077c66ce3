/*
 * A DispatcherTimer that can pause and later resume without losing its place in the cycle. Every
 * constructor subscribes UpdateLastCallTime to Tick, which stamps each tick and restores the full
 * user interval after a shortened one. Pause stops the timer and stamps the time, and Resume
 * shortens the next interval by the time already elapsed since the last tick. The interval must be
 * set through SetInterval, because only userDefinedInvl is ever restored.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Timers
{
    /// <summary>
    /// A pausable and resumable implementation of <see cref="DispatcherTimer"/> that preserves
    /// elapsed time across pause and resume cycles.
    /// </summary>
    /// <remarks>
    /// <para><see cref="ResettableDispatcherTimer"/> extends <see cref="DispatcherTimer"/> by allowing intervals to be paused and resumed without
    /// losing the user defined interval. Upon resume, the timer adjusts to the remaining time before the next tick,
    /// ensuring consistent cadence without premature firing.</para>
    /// </remarks>
    public class ResettableDispatcherTimer : DispatcherTimer
    {
        /// <summary>
        /// Creates a pausable timer with the default priority.
        /// </summary>
        public ResettableDispatcherTimer() => base.Tick += UpdateLastCallTime;

        /// <summary>
        /// Creates a pausable timer with the specified priority.
        /// </summary>
        public ResettableDispatcherTimer(DispatcherPriority priority) : base(priority) => base.Tick += UpdateLastCallTime;

        /// <summary>
        /// Creates a pausable timer with the specified priority and dispatcher.
        /// </summary>
        public ResettableDispatcherTimer(DispatcherPriority priority, Dispatcher dispatcher) : base(priority, dispatcher) => base.Tick += UpdateLastCallTime;

        /// <summary>
        /// Creates a pausable timer with the specified interval and priority.
        /// </summary>
        public ResettableDispatcherTimer(TimeSpan interval, DispatcherPriority priority, EventHandler callback, Dispatcher dispatcher) : base(interval, priority, callback, dispatcher)
        {
            userDefinedInvl = interval;
            Tick += UpdateLastCallTime;
        }

        /// <summary>
        /// Starts the timer and resets the recorded call and pause times.
        /// </summary>
        public void Restart()
        {
            // Restart begins a full cycle: the call stamp becomes now and any pending pause is
            // discarded, so a following Resume uses the whole interval.
            Start();
            lastCallTimeStamp = DateTime.Now;
            pauseTimeStamp = DateTime.MinValue;
        }

        /// <summary>
        /// Updates the time of the last call to the timer's callback method.
        /// </summary>
        /// <param name="sender">The timer</param>
        /// <param name="e">The event arguments</param>
        private void UpdateLastCallTime(object sender, EventArgs e)
        {
            // With the fourth constructor, the user callback is subscribed in the base constructor
            // and so runs before this handler. With the other constructors, this handler is
            // subscribed first.
            lastCallTimeStamp = DateTime.Now;
            if (Interval == userDefinedInvl)
                return;
            // A tick that ended a shortened interval stops the timer, restores userDefinedInvl and
            // starts again, so later ticks return to the full cadence.
            Stop();
            Interval = userDefinedInvl;
            Start();
        }

        /// <summary>
        /// Stops the timer and records the time at which it was paused.
        /// </summary>
        public void Pause()
        {
            Stop();
            // The pause stamp is taken after stopping. The time between the last tick and this
            // stamp is what Resume subtracts.
            pauseTimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Resumes the timer by adjusting its tick invl to match the remaining interval.
        /// </summary>
        public void Resume()
        {
            // With no tick or Restart yet there is no reference point, so the current time is
            // used.
            if (lastCallTimeStamp == DateTime.MinValue)            
                lastCallTimeStamp = DateTime.Now;            

            if (pauseTimeStamp == DateTime.MinValue)            
                Interval = userDefinedInvl;            
            else
            {
                // With a 10 s interval, a tick at t=0 s and a pause at t=4 s, the next interval is
                // 6 s. The pause stamp is then cleared, so a second Resume without a new Pause
                // uses the full 10 s.
                Interval = userDefinedInvl - (pauseTimeStamp - lastCallTimeStamp);
                lastCallTimeStamp = DateTime.Now - (pauseTimeStamp - lastCallTimeStamp);
                pauseTimeStamp = DateTime.MinValue;
            }
            Start();
        }
        /// <summary>
        /// The user defined invl for this timer
        /// </summary>
        private TimeSpan userDefinedInvl;

        /// <summary>
        /// Gets the user defined invl for this timer
        /// </summary>
        public TimeSpan GetInterval() => userDefinedInvl;

        /// <summary>
        /// Sets the user defined invl for this timer
        /// </summary>
        public void SetInterval(TimeSpan value) => base.Interval = userDefinedInvl = value;

        /// <summary>
        /// Whether this timer is running
        /// </summary>
        public bool GetIsEnabled() => base.IsEnabled;

        /// <summary>
        /// Starts or stops this timer
        /// </summary>
        public void SetIsEnabled(bool value)
        {
            if (value == base.IsEnabled)
                return;
            // Enabling goes through Restart so both stamps are reset. Disabling calls Stop rather
            // than Pause, so no pause time is recorded.
            if (value == true)
                Restart();
            else
                Stop();
        }
        /// <summary>
        /// The last time at which the internal callback was called
        /// </summary>
        private DateTime lastCallTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Stores the timestamp indicating when the timer was last paused.
        /// </summary>
        private DateTime pauseTimeStamp = DateTime.MinValue;
    }
}
