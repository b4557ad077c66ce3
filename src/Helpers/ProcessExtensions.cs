using System.Diagnostics;

namespace Helpers
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Any exception from the lookup, such as no process with that id, counts as not running.
        /// </summary>
        public static bool IsRunning(this Process process)
        {
            if (process == null)
            {
                return false;
            }
            try
            {
                Process.GetProcessById(process.Id);
                return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
