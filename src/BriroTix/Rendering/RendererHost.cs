using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BriroTix.Rendering
{
    internal class RendererHost
    {
        private static readonly vrgJ.Vrga Log = new vrgJ.Vrga("2TTOM");
        private bool isSuspended;
        private readonly TkT.MkH targetWindow;
        private readonly Process rendererProcess;
        private System.IO.Pipes.NamedPipeServerStream pipe;
        private readonly IntPtr nativeBuffer;
        private readonly byte[] messageBytes;
        private RendererMessage message;
        private readonly int messageSize;
        private NLog.Logger rendererLogger;

        public bool IsSuspended
        {
            get => isSuspended;
            private set => isSuspended = value;
        }

        public RendererHost(TkT.MkH window)
        {
            targetWindow = window;
            string rendererPath;
            if (JrcL.hrcP.vrcp())
            {
                rendererPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Renderer", "Renderer.exe");
            }
            else
            {
                rendererPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "Renderer.exe");
            }
            rendererProcess = new Process {
                StartInfo = { FileName = rendererPath, WindowStyle = ProcessWindowStyle.Hidden }
            };
            message = default(RendererMessage);
            // The size is computed once. Two int fields give 8 bytes, and the buffer, the byte
            // array and every write all use this length.
            messageSize = Marshal.SizeOf(message);
            messageBytes = new byte[messageSize];
            nativeBuffer = Marshal.AllocHGlobal(messageSize);
        }
        /// <summary>
        /// Frees the buffer allocated in the constructor, so it stays valid for the object's whole
        /// life.
        /// </summary>
        ~RendererHost()
        {
            Marshal.FreeHGlobal(nativeBuffer);
        }

        public void Stop()
        {
            if (IsRunning())
            {
                // Command 0 is Exit. This waits up to 5 seconds for the renderer to quit on its
                // own before the pipe is closed and the process killed.
                SendMessage(0, 0);
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed.TotalSeconds <= 5.0)
                {
                    if (!IsRunning())
                    {
                        break;
                    }
                }
            }
            if (pipe != null)
            {
                try
                {
                    pipe.Close();
                }
                catch (Exception ex)
                {
                    Log.Jrg7(string.Format("Failed to close the pipe, assuming that it is already closed. Error: {0}", ex));
                }
                pipe = null;
            }
            if (IsRunning())
            {
                try
                {
                    rendererProcess.Kill();
                }
                catch (Exception ex2)
                {
                    Log.Jrg7(string.Format("Failed to stop process, assuming that it already closed. {0}", ex2));
                }
            }
            // Stopping always clears the suspended state.
            IsSuspended = false;
        }

        public bool SetFirstFlag(bool enabled)
        {
            return SendMessage(5, enabled ? 1 : 0);
        }

        public bool SetSecondFlag(bool enabled)
        {
            return SendMessage(6, enabled ? 1 : 0);
        }
        private bool ConnectPipe()
        {
            var connection = new ConnectionState();
            connection.Owner = this;
            try
            {
                int id;
                try
                {
                    id = rendererProcess.Id;
                }
                catch (Exception ex)
                {
                    Log.argh(ex);
                    Ss.aZ.qr8().JsE(ex, null);
                    return false;
                }
                // The pipe name holds the renderer's process id, so it can only be created after
                // the process has started. It allows one client only.
                pipe = new System.IO.Pipes.NamedPipeServerStream(string.Format("BRIROTIX_CS_SERVER_RENDERER_{0}",id),System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
                Log.Info($"pipe name: BRIROTIX_CS_SERVER_RENDERER{id}");
                         
                connection.ConnectedEvent = new System.Threading.AutoResetEvent(false);
                // Set before waiting. The connection callback clears it on failure, so a signaled
                // event means connected only while this is still true.
                connection.Succeeded = true;
                pipe.BeginWaitForConnection(new AsyncCallback(connection.OnConnected), null);
                // Waits up to 4 seconds for the renderer to connect. If it doesn't, the pipe is
                // closed and the caller kills the renderer.
                if (connection.ConnectedEvent.WaitOne(4000))
                {
                    return connection.Succeeded;
                }
                pipe.Close();
                return false;
            }
            catch (Exception ex2)
            {
                Log.Hrgj("UYWOG");
                Log.argh(ex2);
                return false;
            }
        }
        public bool IsRunning()
        {
            try
            {
                // Id throws if the process never started, and GetProcessById throws if no process
                // has that id. Either case counts as not running.
                Process.GetProcessById(rendererProcess.Id);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        private void KillRenderer()
        {
            try
            {
                rendererProcess.Kill();
            }
            catch (Exception ex)
            {
                Log.Hrgj("FGFZL");
                Log.yrgq(ex);
            }
        }
        private bool StartRenderer()
        {
            if (!rendererProcess.Start())
            {
                Log.Ergn("Failed to start the renderer for process " + targetWindow.GBJ(), false);
                return false;
            }
            // One logger per renderer, named after the window value and process id. Suspend and
            // Resume write to it.
            rendererLogger = NLog.LogManager.LogFactory.GetLogger(string.Format("Renderer_{0}_{1}",
                targetWindow.GBJ(), rendererProcess.Id));
            return true;
        }

        public bool StartGlassMode(bool firstFlag, bool secondFlag, double firstAmount, double secondAmount, double thirdAmount, int colorValue)
        {
            lock (rendererProcess)
            {
                Log.Info("Starting glass mode");
                // Arguments in order: window value, mode 1 for glass, the two flags as 0/1, the
                // three amounts unscaled, then the color value.
                rendererProcess.StartInfo.Arguments = string.Format("{0} {1} {2} {3} {4} {5} {6} {7}", targetWindow.JBX(), 1,
                    firstFlag ? 1 : 0, secondFlag ? 1 : 0, firstAmount, secondAmount, thirdAmount, colorValue);
                if (!StartRenderer())
                {
                    return false;
                }
                if (!ConnectPipe())
                {
                    Log.Hrgj("V72O6");
                    KillRenderer();
                    return false;
                }
            }
            return true;
        }
        public bool StartDarkMode(bool firstFlag, bool secondFlag)
        {
            try
            {
                Log.Info("Starting dark mode");
                // Mode 0 selects dark mode, and only the two flags follow.
                rendererProcess.StartInfo.Arguments = string.Format("{0} {1} {2} {3}", targetWindow.JBX(), 0,
                    firstFlag ? 1 : 0, secondFlag ? 1 : 0);
                if (!StartRenderer())
                {
                    return false;
                }
                if (!ConnectPipe())
                {
                    Log.Hrgj("0M86S");
                    KillRenderer();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Hrgj("CV03I");
                Log.argh(ex);
                return false;
            }
        }

        private bool SendMessage(int command, int value = 0)
        {
            var write = new WriteState();
            message.Command = command;
            message.Value = value;
            // The message goes through the unmanaged buffer so the renderer gets its native byte
            // layout. The same buffer and byte array are reused for every send.
            Marshal.StructureToPtr(message, nativeBuffer, true);
            Marshal.Copy(nativeBuffer, messageBytes, 0, messageSize);
            write.CompletedEvent = new System.Threading.AutoResetEvent(false);
            System.Threading.Tasks.Task writeTask;
            try
            {
                // The continuation runs whether the write finishes or faults, and in both cases it
                // only signals the event.
                writeTask = pipe.WriteAsync(messageBytes, 0, messageSize);
                writeTask.GetAwaiter().OnCompleted(new Action(write.OnWriteCompleted));
            }
            catch (Exception ex)
            {
                Log.Krgk("Failed to send message to the RendererManager process. Error: {0}", ex.Message);
                return false;
            }
            // Waits up to 10 seconds for the write. If it doesn't finish, the renderer is killed
            // and the pipe closed, then there is a 500 ms pause.
            if (!write.CompletedEvent.WaitOne(10000))
            {
                try
                {
                    rendererProcess.Kill();
                    pipe.Close();
                }
                catch (Exception ex2)
                {
                    Log.yrgq(ex2);
                }
                System.Threading.Thread.Sleep(500);
                return false;
            }
            if (writeTask.IsFaulted || writeTask.IsCanceled)
            {
                Log.Krgk("Failed to send message to the RendererManager process. Error: {0}", writeTask.Exception != null ? writeTask.Exception.GetBaseException().Message : "canceled");
                return false;
            }
            return true;
        }
        public bool SetFirstAmount(double amount)
        {
            // The amount is scaled by 100 and truncated, so 0.355 is sent as 35.
            return SendMessage(1, (int)(100.0 * amount));
        }
        public bool SetColorValue(int colorValue)
        {
            return SendMessage(3, colorValue);
        }
        public bool SetSecondAmount(double amount)
        {
            return SendMessage(2, (int)(100.0 * amount));
        }
        public bool SetThirdAmount(double amount)
        {
            return SendMessage(4, (int)(100.0 * amount));
        }

        public bool Suspend()
        {
            rendererLogger.Info("Suspending");
            // Command 7 takes 1 to suspend and 0 to resume. IsSuspended changes only when the send
            // reports success.
            if (SendMessage(7, 1))
            {
                IsSuspended = true;
                return true;
            }
            rendererLogger.Error("Suspend failed");
            return false;
        }

        public bool Resume()
        {
            rendererLogger.Info("Resuming");
            if (SendMessage(7, 0))
            {
                IsSuspended = false;
                return true;
            }
            rendererLogger.Error("Resume failed");
            return false;
        }
        /// <summary>
        /// This layout is the wire format: Command first, then Value, each a 4-byte int.
        /// </summary>
        private struct RendererMessage
        {
            public int Command;
            public int Value;
        }
        private sealed class ConnectionState
        {
            public RendererHost Owner;
            public bool Succeeded;
            public System.Threading.AutoResetEvent ConnectedEvent;
 
            internal void OnConnected(IAsyncResult ar)
            {
                try
                {
                    Owner.pipe.EndWaitForConnection(ar);
                }
                catch (Exception ex)
                {
                    Succeeded = false;
                    Log.Hrgj("AYDVK");
                    Log.argh(ex);
                }
                ConnectedEvent.Set();
            }
        }

        private sealed class WriteState
        {
            public System.Threading.AutoResetEvent CompletedEvent;
            internal void OnWriteCompleted()
            {
                CompletedEvent.Set();
            }
        }
        private enum RendererCommand
        {
            Exit = 0
        }
    }
}
