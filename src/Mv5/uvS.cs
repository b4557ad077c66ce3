using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using L47R;
using tuC;
using x4Aw;

namespace Mv5
{
    /// <summary>
    ///     Wraps the Process class.
    /// </summary>
    public class uvS
    {
        /// <summary>
        ///     Logger
        /// </summary>
        private readonly R4AV logger = new R4AV("1OK7S");

        /// <summary>
        ///     Gets the Process Object
        /// </summary>
        public Process TvP()
        {
            return process;
        }

        /// <summary>
        ///     Sets the Process Object
        /// </summary>
        private void SetProcess(Process value)
        {
            process = value;
        }

        /// <summary>
        ///     Gets the process id
        /// </summary>
        public int pvG()
        {
            return processId;
        }

        /// <summary>
        ///     Sets the process id
        /// </summary>
        private void SetProcessId(int value)
        {
            processId = value;
        }

        /// <summary>
        ///     Gets the process name
        /// </summary>
        public string yvb()
        {
            return processName;
        }

        /// <summary>
        ///     Sets the process name
        /// </summary>
        private void SetProcessName(string value)
        {
            processName = value;
        }

        /// <summary>
        ///     Gets the process name with EXE extension
        /// </summary>
        public string hvs()
        {
            return executableName;
        }

        /// <summary>
        ///     Sets the process name with EXE extension
        /// </summary>
        private void SetExecutableName(string value)
        {
            executableName = value;
        }

        /// <summary>
        ///     Indicates whether this process is unelevated
        /// </summary>
        public bool sv6()
        {
            // Computed on first use and then cached.
            return IsUnelevated();
        }

        /// <summary>
        ///     Gets the process icon
        /// </summary>
        public Icon UvU()
        {
            // Extracted on first use and then cached, including a failed result.
            return GetIcon();
        }

        /// <summary>
        ///     Gets the list of windows related to this process in the order that they where created
        /// </summary>
        public List<Bu8> Windows { get; set; } = new List<Bu8>();

        /// <summary>
        ///     Creates the item for the specified process.
        /// </summary>
        /// <param name="process">Process instance from which all info will be obtained</param>
        public uvS(Process process)
        {
            // Id and ProcessName are read once here. ProcessName throws if the process has already
            // exited, so construction can fail.
            SetProcess(process);
            SetProcessId(process.Id);
            SetProcessName(process.ProcessName);
            // Built from the process name, not the file path: a process named notepad gives
            // notepad.exe.
            SetExecutableName($"{process.ProcessName}.exe");
        }

        /// <summary>
        ///     Flag to indicate if we have already tried to extract the icon
        /// </summary>
        private bool iconLoaded;

        /// <summary>
        ///     Icon extracted for the process
        /// </summary>
        private Icon icon;

        /// <summary>
        ///     Cached unelevated status for the application
        /// </summary>
        private bool? unelevated;

        /// <summary>
        ///     Process Object
        /// </summary>
        private Process process;

        /// <summary>
        ///     Process process id
        /// </summary>
        private int processId;

        /// <summary>
        ///     Process name
        /// </summary>
        private string processName;

        /// <summary>
        ///     Process name with EXE extension
        /// </summary>
        private string executableName;

        /// <summary>
        ///     Indicates if the process is unelevated
        /// </summary>
        private bool IsUnelevated()
        {
            // Computed on the first call and never refreshed for the life of this item.
            if (!unelevated.HasValue) unelevated = K47g.T47z(pvG());
            return unelevated.Value;
        }

        /// <summary>
        ///     Gets and sets the process icon from the executable
        /// </summary>
        private Icon GetIcon()
        {
            if (iconLoaded)
            {
                return icon;
            }

            try
            {
                // Any exception is logged and leaves icon null, since this runs only on the first
                // call.
                icon = K47g.D4PK(TvP().Id);
            }
            catch (Exception ex)
            {
                logger.f43Y($"Failed to get process icon for ${hvs()}. {ex}");
            }

            // Set even when extraction failed, so a failure is not retried and null is returned
            // from then on.
            iconLoaded = true;

            return icon;
        }
    }
}
