/*
 * Starts a hidden helper executable for one managed window and acts as the named-pipe server that
 * the helper connects to. The window handle and the mode settings travel on the helper's command
 * line. Later commands travel over the pipe as fixed-size records of two integers: a command
 * number and an argument. A start method must succeed before any setter, Suspend or Resume is
 * used, because those rely on the pipe and the per-process logger that starting creates. Stop asks
 * the helper to exit, then closes the pipe and kills the process if it is still running.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Renderer
{
    /// <summary>
    /// RendererManager class is responsible for the whole rendering pipeline of the software.
    /// It communicates with the Renderer executable, which is responsible for graphic capturing and magnifying.
    /// </summary>
    class RendererController
    {
        #region Fields
        private static readonly Logging.AppLogger log = new Logging.AppLogger("2TTOM");
        private NLog.Logger rendererLogger;

        /// <summary>
        /// Set only when Suspend or Resume succeeds, and cleared by Stop.
        /// </summary>
        private bool isSuspended;

        /// <summary>
        /// Supplies the handle that is always the first command-line argument, and the app key used
        /// in log and logger names.
        /// </summary>
        private readonly WindowManagement.ManagedWindow window;

        /// <summary>
        /// The renderer process
        /// </summary>
        private readonly Process rendererProcess;

        /// <summary>
        /// The named pipes' stream.
        /// </summary>
        private NamedPipeServerStream pipe;

        /// <summary>
        /// A pointer to the RendererManagers message to the Renderer.
        /// </summary>
        private readonly IntPtr messagePointer;

        /// <summary>
        /// A buffer representation of the RendererManagers messages to the Renderer.
        /// </summary>
        private readonly byte[] messageBuffer;

        /// <summary>
        /// A message to the Renderer.
        /// </summary>
        private RendererCommand message;

        /// <summary>
        /// The size of the message.
        /// </summary>
        private readonly int messageSize;
        #endregion

        public bool GetIsSuspended() { return isSuspended; }

        private void SetIsSuspended(bool a) { isSuspended = a; }

        #region ctor
        /// <summary>
        /// Nothing is launched here: only the start settings and the reusable marshaling buffers
        /// are prepared, so each SendMessage call reuses the same memory.
        /// </summary>
        public RendererController(WindowManagement.ManagedWindow managedWindow)
        {
            window = managedWindow;
            #region Process locatio detection dependent of env
            string processLocation; // determine process location derriend from WT environment
            // A packaged install keeps the helper in a sibling Renderer folder, while a plain
            // install keeps it in a lib subfolder under the base directory.
            if (PackageInterop.PackageHelper.IsPackagedApp())
            {
                processLocation = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Renderer", "Renderer.exe");
            }
            else
            {
                processLocation = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "Renderer.exe");
            }
            #endregion

            rendererProcess = new Process
            {
                StartInfo = 
                {
                    FileName = processLocation,
                    WindowStyle = ProcessWindowStyle.Hidden,
                }
            };

            message = default(RendererCommand);
            // The struct holds two int fields, so under default sequential layout this is 8 bytes,
            // and every message written to the pipe has exactly this length.
            messageSize = Marshal.SizeOf(message);
            messageBuffer = new byte[messageSize];

            // This unmanaged block is allocated once for the controller's lifetime and is released
            // only by the finalizer.
            messagePointer = Marshal.AllocHGlobal(messageSize);
        }
        #endregion

        #region dtor
        ~RendererController()
        {
            Marshal.FreeHGlobal(messagePointer);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Exit is only requested if the helper is running, and the wait lasts at most about five
        /// seconds.
        /// </summary>
        public void Stop()
        {
            if (IsProcessAlive())
            {
                // The exit request is command number 0 with a default argument of 0.
                SendMessage((int)RendererExitCode.Exit);

                Stopwatch stopwatch = Stopwatch.StartNew();
                // This polls in a tight loop. If the helper is gone within five seconds, the
                // loop ends early, and the pipe close and the suspended reset below still run.
                while (stopwatch.Elapsed.TotalSeconds <= 5)
                {
                    if (!IsProcessAlive())
                        break;
                }
            }
            // The pipe is null if no connection was ever made or if an earlier Stop already
            // cleared it.
            if (pipe != null)
            {
                try
                {
                    pipe.Close();
                }
                catch (Exception e)
                {
                    log.WarnMessage($"Failed to close the pipe, assuming that it is already closed. Error: {e}");
                }
                pipe = null;
            }

            // The helper is killed only if it is still running after the wait; if it exited or
            // was never alive, the check fails and nothing is killed.
            if (IsProcessAlive())
            {
                try
                {
                    rendererProcess.Kill();
                }
                catch (Exception e)
                {
                    log.WarnMessage($"Failed to stop process, assuming that it already closed. {e}");
                }
            }
            SetIsSuspended(false);
        }

        public bool SetTopmost(bool enabled)
        {
            // Topmost, taskbar visibility and input are commands 5, 6 and 7, each carrying 1 for
            // enabled and 0 for disabled.
            return SendMessage(5, enabled ? 1 : 0);
        }

        public bool SetShowInTaskbar(bool enabled)
        {
            return SendMessage(6, enabled ? 1 : 0);
        }

        public bool SetInputEnabled(bool enabled)
        {
            return SendMessage(7, enabled ? 1 : 0);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Establishes named pipes communication between the RendererManager and the Renderer.
        /// </summary>
        private bool ConnectPipe()
        {
            // Returns true only if the helper connected as a pipe client within four seconds.
            try
            {
                int pid;
                try
                {
                    // Reading Id throws if the process object has not been started, so this guards
                    // against connecting before StartProcess succeeds.
                    pid = rendererProcess.Id;
                }
                catch (Exception e)
                {
                    log.FatalException(e);
                    AppCore.ShellApplication.GetNotifier().ShowException(e, null);
                    return false;
                }

                // init NamedPipeServerStream parameters
                string pipeName = "BRIROTIX_CS_SERVER_RENDERER_" + pid;
                // The name is tied to the helper's process id, so each started helper gets a
                // distinct pipe, and one instance means only one client may connect.
                pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut, 
                    1, // if multiple requests are sent, weird things can happen.
                    PipeTransmissionMode.Byte, 
                    PipeOptions.Asynchronous);

                log.Info("pipe name: " + "BRIROTIX_CS_SERVER_RENDERER" + pid);

                // use the are to sync, we need that communication to succeed now.
                AutoResetEvent connectedEvent = new AutoResetEvent(false);
                // flag to assert if connection was successfull
                bool connected = true;
                // start waiting for client
                pipe.BeginWaitForConnection(ar =>
                {
                    // EndWaitForConnection throws if the wait fails, for example when the pipe is
                    // closed after the timeout, and that case marks the connection as failed.
                    try
                    {
                        pipe.EndWaitForConnection(ar);
                    }
                    catch (Exception e)
                    {
                        connected = false;
                        log.ErrorCode("AYDVK");
                        log.FatalException(e);
                    }
                    // The event is set on both success and failure, so the waiting thread always
                    // wakes and then reads the connected flag.
                    connectedEvent.Set();
                }, null);

                // wait for the named pipe connection to finish.
                if (!connectedEvent.WaitOne(4000))
                {
                    // After four seconds with no client, the pipe is closed. This ends the pending
                    // wait, whose callback then records a failure.
                    pipe.Close();
                    return false;
                }
                if (!connected)
                {
                    pipe.Close();
                    pipe = null;
                }
                return connected;
            }
            catch (Exception e)
            {
                log.ErrorCode("UYWOG");
                log.FatalException(e);
                return false;
            }

        }

        /// <summary>
        /// Checks if the process is running.
        /// </summary>
        /// <returns>A boolean value which determines if the process is running.</returns>
        public bool IsProcessAlive()
        {
            try
            {
                // Reading Id before the process has started throws, and so does GetProcessById
                // when no running process has that id; both cases count as not alive.
                Process.GetProcessById(rendererProcess.Id);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used when the helper started but the pipe connection failed, so that no process is left
        /// running without a pipe.
        /// </summary>
        private void KillProcess()
        {
            try
            {
                rendererProcess.Kill();
            }
            catch (Exception e)
            {
                log.ErrorCode("FGFZL");
                log.ErrorException(e);
            }
        }

        private bool StartProcess()
        {
            // Start returns false when no new process was started; otherwise the Id becomes
            // readable.
            if (!rendererProcess.Start())
            {
                log.ErrorAndNotify("Failed to start the renderer for process " + window.AppKey(), false);
                return false;
            }

            // The logger is named from the app key and the process id, and only Suspend and Resume
            // write to it, so they need a successful start first.
            rendererLogger = NLog.LogManager.LogFactory.GetLogger($"Renderer_{window.AppKey()}_{rendererProcess.Id}");

            return true;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Starts the Renderer process with the specified arguments.
        /// </summary>
        /// <param name="isFullScreenCapture">If true, no region should be used. Otherwise, use the Left, Top, Width and Height parameters as capture region..</param>
        /// <param name="xOffset">The Left (X) top left magnifier window position</param>
        /// <param name="yOffset">The Top (Y) top left magnifier window position</param>
        /// <param name="scale">The magnification scale ratio.</param>
        /// <returns>A boolean value which determines wether or not the start was successful..</returns>
        public bool StartGlassMode(bool isFullScreenCapture, double xOffset, double yOffset, double scale, int refreshTimeMS)
        {
            // Locks on the process object while arguments are set and the helper is started;
            // StartDarkMode takes no such lock.
            lock (rendererProcess)
            {
                log.Info("Starting glass mode");
                // Arguments are: handle, mode 1 for glass, full-screen flag, offsets, scale and
                // refresh time. Example: full screen at 0,0 with scale 1.5 and 16 ms gives handle
                // followed by "1 1 0 0 1.5 16". The doubles are formatted with the current
                // culture.
                rendererProcess.StartInfo.Arguments =
                    string.Format("{0} {1} {2} {3} {4} {5} {6}",
                        window.Handle(),
                        1,
                        isFullScreenCapture ? 1 : 0,
                        xOffset,
                        yOffset,
                        scale,
                        refreshTimeMS);

                bool started;
                try
                {
                    started = StartProcess();
                }
                catch (Exception e)
                {
                    log.FatalException(e);
                    return false;
                }
                if (!started)
                    return false;

                if (!ConnectPipe())
                {
                    log.ErrorCode("V72O6");
                    KillProcess();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts the renderer in dark mode.
        /// </summary>
        /// <param name="showOtherWindows">True if the capture image should be transparent.</param>
        /// <returns>True if the start is successfull, false otherwise</returns>
        public bool StartDarkMode(bool showOtherWindows, bool showAboveFSWindows, bool showUnderCursor)
        {
            try
            {
                log.Info("Starting dark mode");
                // Dark mode uses mode 0 and then three flags. For example, showOtherWindows true,
                // showAboveFSWindows false and showUnderCursor true gives handle followed by "0 1
                // 0 1".
                rendererProcess.StartInfo.Arguments =
                    string.Format("{0} {1} {2} {3} {4}",
                        window.Handle(),
                        0,
                        showOtherWindows ? 1 : 0,
                        showAboveFSWindows ? 1 : 0,
                        showUnderCursor ? 1 : 0);

                if (!StartProcess())
                    return false;

                if (!ConnectPipe())
                {
                    log.ErrorCode("0M86S");
                    KillProcess();
                    return false;
                }
                
                // Errors thrown while formatting, starting or connecting are caught below and
                // reported as a failed start.
                return true;
            }
            catch (Exception e)
            {
                log.ErrorCode("CV03I");
                log.FatalException(e);

                return false;
            }
        }

        /// <summary>
        /// Sends a message invoking The RendererManager::PassMessageToClient method.
        /// </summary>
        /// <param name="type">The integer that should pass as parameter.</param>
        /// <param name="val">The integer that should pass as parameter.</param>
        /// <returns>True if the message was sent successfully to the renderer. False otherwise.</returns>
        private bool SendMessage(int type, int val = 0)
        {
            // The same struct, unmanaged block and byte array are reused on every call, so
            // concurrent sends would overwrite each other's message.
            message.Command = type;
            message.Argument = val;

            // The struct holds only ints, so deleting the old contents of the block frees nothing
            // and just overwrites it.
            Marshal.StructureToPtr(message, messagePointer, true);
            // The marshaled bytes are copied into the managed buffer because the pipe writes from
            // a byte array.
            Marshal.Copy(messagePointer, messageBuffer, 0, messageSize);

            Task writeTask;
            AutoResetEvent completedEvent = new AutoResetEvent(false);
            try
            {
                // The continuation sets the event once the write finishes, whether it succeeded or
                // faulted. Exceptions raised when the write begins, including a null pipe, are
                // caught below and return false.
                writeTask = pipe.WriteAsync(messageBuffer, 0, messageSize);
                writeTask.GetAwaiter().OnCompleted(() => completedEvent.Set() );
            }
            catch (Exception e)
            {
                log.WarnFormatted("Failed to send message to the RendererManager process. Error: {0}", e.Message);
                return false;
            }


            // message was not recieved on time
            if (!completedEvent.WaitOne(10000))
            {
                // remove the renderer
                try
                {
                    // If the write has not finished after ten seconds, the helper is killed and
                    // the pipe is closed.
                    rendererProcess.Kill();
                    pipe.Close();
                }
                catch (Exception e)
                {
                    log.ErrorException(e);
                }
                Thread.Sleep(500);
                return false;
            }
            if (writeTask.IsFaulted || writeTask.IsCanceled)
            {
                log.WarnFormatted("Failed to send message to the RendererManager process. Error: {0}", writeTask.Exception?.GetBaseException().Message);
                return false;
            }
            return true;
        }

        public bool SetOpacity(double opacity)
        {
            // The ratio is scaled to an integer percentage, truncated toward zero; for example,
            // 0.999 becomes 99.9 and is sent as 99 with command 1.
            return SendMessage(1, (int)(opacity * 100));
        }

        public bool SetTheme(int value)
        {
            // The theme value is passed through unchanged as command 3.
            return SendMessage(3, value);
        }

        public bool SetBlur(double blurRatio)
        {
            // Blur is command 2, using the same truncated percentage as opacity; 0.5 is sent as
            // 50.
            return SendMessage(2, (int)(blurRatio * 100));
        }

        public bool SetBrightness(double brightnessRatio)
        {
            // Brightness is command 4, using the same percentage scaling.
            return SendMessage(4, (int)(brightnessRatio * 100));
        }

        public bool Suspend()
        {
            rendererLogger.Info("Suspending");
            // Suspend and resume share command 8, with argument 1 to suspend and 0 to resume; the
            // flag changes only if the send succeeds.
            if (SendMessage(8, 1))
            {
                SetIsSuspended(true);
                return true;
            }
            rendererLogger.Error("Suspend failed");
            return false;
        }
        public bool Resume()
        {
            rendererLogger.Info("Resuming");
            if (SendMessage(8, 0))
            {
                SetIsSuspended(false);
                return true;
            }
            rendererLogger.Error("Resume failed");
            return false;
        }

        #endregion

        /// <summary>
        /// Messages that the Renderer process can recieve to determine action to take.
        /// </summary>
        private enum RendererExitCode : int
        {
            /// <summary>
            /// This value is also the command number sent by Stop.
            /// </summary>
            Exit = 0,
        }

        /// <summary>
        /// A struct containing the message passed to the Renderer.
        /// </summary>
        private struct RendererCommand
        {
            /// <summary>
            /// The integer message to be sent to Renderer.
            /// </summary>
            public int Command;

            /// <summary>
            /// The integer parameter to be sent as the message value.
            /// </summary>
            public int Argument;
        }
    }
}
