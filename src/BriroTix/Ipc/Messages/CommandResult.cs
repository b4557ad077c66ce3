using System.Runtime.InteropServices;

namespace IpcMessages {
    /// <summary>
    /// The admin helper's reply to a command. Sequential layout of two ints marshals to 8 bytes.
    /// The client must use the same field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class IpcMessage {
        public int Status;
        public int Value;
    }
}
