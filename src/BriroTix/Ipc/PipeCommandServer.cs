using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using IpcMessages;

namespace BriroTix.Ipc {
    /// <summary>
    /// Sends fixed-size marshaled TCommand structs to a single connected client over a named pipe.
    /// Repeated commands can be queued and sent together once sends go quiet for 500 ms.
    /// </summary>
    public class PipeCommandServer<TCommand> {
        private readonly DispatcherTimer _batchTimer;
        private readonly Func<TCommand, string> _getRequestCommandUniqueId;

        private readonly Logging.AppLogger _logger = new Logging.AppLogger("0H2Z6");

        private readonly string _pipeName;
        private nint _requestPtr;
        private byte[] _requestBytes;
        private NamedPipeServerStream _pipeServer;
        private int _requestSize;
        private readonly System.Collections.Generic.Dictionary<string, TCommand> _pendingCommands = new System.Collections.Generic.Dictionary<string, TCommand>();
        private nint _responsePtr;
        private byte[] _responseBytes;
        private int _responseSize;

        /// <summary>
        /// The DispatcherTimer belongs to the dispatcher of the constructing thread, so ticks run
        /// there. The id selector is needed only by QueueCommand.
        /// </summary>
        public PipeCommandServer(string pipeName, Func<TCommand, string> getRequestCommandUniqueId=null) {
            _batchTimer = new DispatcherTimer();
            _batchTimer.Interval = TimeSpan.FromMilliseconds(500);
            _batchTimer.Tick += OnBatchTimerTick;
            _pipeName = pipeName;
            _getRequestCommandUniqueId = getRequestCommandUniqueId;
        }

        public void StartAndInitConnection() {
            _logger.Info("StartAndInitConnection()");
            var pipeSecurity = new PipeSecurity();
            // Without this rule, processes of ordinary users in the Users group could not open the
            // pipe for read and write.
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            // Only one server instance is allowed, so only one client can be connected at a time.
            _pipeServer = NamedPipeServerStreamAcl.Create(_pipeName,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, pipeSecurity);
            _logger.Info("Waiting for connection from the client admin helper process");

            Exception e = null;
            var connectEvent = new AutoResetEvent(false);

            void OnConnected(IAsyncResult ar) {
                try {
                    _pipeServer.EndWaitForConnection(ar);
                }
                catch (Exception ex) {
                    e = ex;
                }

                connectEvent.Set();
            }

            // The callback records any connect error in e, and the wait below rethrows it. After
            // 30 seconds without a connection the pipe is closed and the call fails.
            _pipeServer.BeginWaitForConnection(OnConnected, null);
            if (!connectEvent.WaitOne(TimeSpan.FromSeconds(30))) {
                _pipeServer.Close();
                throw new Exception("Timeout waiting for connection", e);
            }

            if (e != null) {
                _pipeServer.Close();
                throw e;
            }

            // Buffers are allocated only after a successful connection. SendCommand must not run
            // before this method returns.
            _requestSize = Marshal.SizeOf<TCommand>();
            _requestBytes = new byte[_requestSize];
            _requestPtr = Marshal.AllocHGlobal(_requestSize);
            // Zeroed, so the first send's delete of the old contents frees no garbage pointers.
            Marshal.Copy(_requestBytes, 0, _requestPtr, _requestSize);

            _responseSize = Marshal.SizeOf<IpcMessage>();
            _responseBytes = new byte[_responseSize];
            _responsePtr = Marshal.AllocHGlobal(_responseSize);
            _logger.Info("StartAndInitConnection() finished successfully");
        }

        public void Close() {
            // A pending batch would otherwise be sent later into the closed pipe and freed buffers.
            _batchTimer.Stop();
            _pipeServer.Close();

            Marshal.FreeHGlobal(_requestPtr);
            Marshal.FreeHGlobal(_responsePtr);
        }

        public IpcMessage SendCommand(TCommand command, bool waitForResponse = false) {
            lock (this) {
                _logger.Info("Sending command");
                // A direct send pushes a pending batch back by another 500 ms.
                if (_batchTimer.IsEnabled) {
                    _batchTimer.Stop();
                    _batchTimer.Start();
                }

                Marshal.StructureToPtr(command, _requestPtr, true);
                Marshal.Copy(_requestPtr, _requestBytes, 0, _requestSize);
                _pipeServer.Write(_requestBytes, 0, _requestSize);

                if (waitForResponse) {
                    _logger.Info("Waiting for client return value");
                    // A zero-byte read means the client closed its end of the pipe.
                    var bytesRead = _pipeServer.Read(_responseBytes, 0, _responseSize);
                    if (bytesRead == 0) {
                        throw new Exception("Failed to read response from request");
                    }

                    Marshal.Copy(_responseBytes, 0, _responsePtr, _responseSize);

                    var data = Marshal.PtrToStructure<IpcMessage>(_responsePtr);
                    _logger.Info("Successfully got client return value");

                    return data;
                }

                // Without waitForResponse, nothing is read back and null is returned.
                return null;
            }
        }

        /// <summary>
        /// The lock is reentrant on the same thread, so calling SendCommand inside it does not
        /// deadlock.
        /// </summary>
        private void OnBatchTimerTick(object sender, EventArgs args) {
            lock (this) {
                _batchTimer.Stop();

                // Batched commands are sent without waiting for responses.
                foreach (var kvp in _pendingCommands) {
                    SendCommand(kvp.Value);
                }

                _pendingCommands.Clear();
            }
        }

        /// <summary>
        /// Duplicates by id keep the first queued command, and later ones are dropped. Every call
        /// restarts the timer. For example, commands queued at 0 ms and at 300 ms are sent at 800
        /// ms.
        /// </summary>
        public void QueueCommand(TCommand command) {
            if (_getRequestCommandUniqueId == null) {
                throw new Exception("GetRequestCommandUniqueId() not provided");
            }

            lock (this) {
                var uniqueId = _getRequestCommandUniqueId(command);
                if (!_pendingCommands.ContainsKey(uniqueId)) {
                    _pendingCommands.Add(uniqueId, command);
                }

                _batchTimer.Stop();
                _batchTimer.Start();
            }
        }
    }
}
