/*
 * Stand-in for the external Renderer.exe that draws dark and glass mode (it is not a renderer).
 * Started by Renderer/RendererController with the window handle and the mode settings on the
 * command line, it connects to the controller's pipe BRIROTIX_CS_SERVER_RENDERER_{own pid}, reads
 * the 8-byte command records (command, argument) and exits on command 0 or when the pipe closes.
 * Every record is written to standard output as "command argument".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace Renderer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("args " + string.Join(" ", args));
            string pipeName = "BRIROTIX_CS_SERVER_RENDERER_" + Environment.ProcessId;
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                byte[] record = new byte[8];
                while (ReadRecord(pipe, record))
                {
                    int command = BitConverter.ToInt32(record, 0);
                    int argument = BitConverter.ToInt32(record, 4);
                    Console.WriteLine(command + " " + argument);
                    if (command == 0)
                        break;
                }
            }
            return 0;
        }

        private static bool ReadRecord(Stream pipe, byte[] record)
        {
            int read = 0;
            while (read < record.Length)
            {
                int n = pipe.Read(record, read, record.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
