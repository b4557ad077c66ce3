using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using IpcMessages;

namespace BriroTix.Ipc {
    /// <summary>
    /// The other end of PipeCommandServer: connects to the named pipe, reads fixed-size marshaled
    /// T structs on a background thread and hands each to the message handler. SendResponse writes
    /// the 8-byte reply the server waits for. When the server goes away, the disconnect handler
    /// runs (not after Release).
    /// </summary>
    public class PipeClient<T> {
        private readonly string _pipeName;
        private readonly Action<T> _onMessage;
        private readonly Action _onDisconnected;
        private NamedPipeClientStream _pipe;
        private volatile bool _released;

        public PipeClient(string pipeName, Action<T> onMessage, Action onDisconnected) {
            _pipeName = pipeName;
            _onMessage = onMessage;
            _onDisconnected = onDisconnected;
        }

        /// <summary>
        /// The server waits 30 seconds for a client, so the client waits as long.
        /// </summary>
        public void Connect() {
            _pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            _pipe.Connect(30000);
        }

        public void StartListening() {
            new Thread(Listen) { IsBackground = true, Name = _pipeName }.Start();
        }

        private void Listen() {
            var bytes = new byte[Marshal.SizeOf<T>()];
            try {
                while (true) {
                    _pipe.ReadExactly(bytes);
                    _onMessage(FromBytes<T>(bytes));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                // End of stream: the server closed the pipe or this side was released.
            }

            if (!_released) {
                _onDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// A null response sends an empty reply, so a server waiting for one is not left blocked.
        /// </summary>
        public void SendResponse(IpcMessage response) {
            var bytes = ToBytes(response ?? new IpcMessage());
            lock (this) {
                _pipe.Write(bytes, 0, bytes.Length);
                _pipe.Flush();
            }
        }

        public void Release() {
            _released = true;
            _pipe?.Dispose();
        }

        private static TValue FromBytes<TValue>(byte[] bytes) {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                return Marshal.PtrToStructure<TValue>(handle.AddrOfPinnedObject());
            }
            finally {
                handle.Free();
            }
        }

        private static byte[] ToBytes(object value) {
            var bytes = new byte[Marshal.SizeOf(value)];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally {
                handle.Free();
            }
            return bytes;
        }
    }
}
