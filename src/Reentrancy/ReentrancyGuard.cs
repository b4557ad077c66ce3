/*
 * Runs an action only after Enable has been called. It skips any Run call made while an earlier
 * action of the same guard is still running, such as a nested call from inside the action.
 */
using System;

namespace Reentrancy
{
    /// <summary>
    /// Runs an action only once enabled and never while the same guard is already running an action.
    /// </summary>
    public class ReentrancyGuard
    {
        private bool enabled;
        private bool running;

        /// <summary>
        /// Allows actions to be run from now on.
        /// </summary>
        public void Enable()
        {
            enabled = true;
        }
        /// <summary>
        /// Runs the provided action if the guard is enabled and no action is currently running through it.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public void Run(Action action)
        {
            if (enabled)
            {
                if (!running)
                {
                    // The flag is set before the action starts, so a Run reached from within the
                    // action finds running true and returns without doing anything.
                    running = true;
                    try
                    {
                        action();
                    }
                    finally
                    {
                        running = false;
                    }
                }
            }
        }
    }
}
