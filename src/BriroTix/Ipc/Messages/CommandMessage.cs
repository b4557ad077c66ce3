using System;
using System.Runtime.InteropServices;

namespace IpcMessages
{
    /// <summary>
    /// A command for the admin helper, sent over the pipe as a fixed-size struct: the command id
    /// (a CommandType value), the target window handle and one integer parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CommandMessage
    {
        public int CommandId;
        public IntPtr Handle;
        public int Parameter;

        public CommandMessage(int commandId)
        {
            CommandId = commandId;
            Handle = IntPtr.Zero;
            Parameter = 0;
        }

        public CommandMessage(CommandType commandType) : this((int)commandType)
        {
        }
    }
}
