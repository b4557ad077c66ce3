/*
 * Rate-limits an operation. TryTick accepts a call only when at least intervalMillis have passed
 * on Environment.TickCount since the last accepted call, and it then makes that moment the new
 * reference.
 */
using System;
namespace Throttling
{
    /// <summary>
    /// Limits how often an operation may run, based on a minimum interval between two accepted ticks.
    /// </summary>
    public class Throttle
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Throttle(int intervalMillis)
        {
            this.intervalMillis = intervalMillis;
        }
        /// <summary>
        /// Whether enough time has passed since the last accepted tick. If so, the current time becomes the last tick.
        /// </summary>
        public bool TryTick()
        {
            int tickCount = Environment.TickCount;
            // With intervalMillis 500 and lastTick 1000, a tick at 1300 is refused and a tick at
            // 1600 is accepted. A reading below lastTick, as after the counter wraps to negative
            // values, is always accepted.
            if (tickCount - lastTick >= intervalMillis || tickCount < lastTick)
            {
                lastTick = tickCount;
                return true;
            }
            return false;
        }

        private readonly int intervalMillis;
        long lastTick;
    }
}
