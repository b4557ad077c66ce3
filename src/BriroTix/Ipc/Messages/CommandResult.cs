using System.Runtime.InteropServices;

namespace BriroTix.Ipc.Messages {
    /// <summary>
    /// Sequential layout of two ints marshals to 8 bytes. The client must use the same field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class CommandResult {
        public int Code;
        public int Value;
    }
}
