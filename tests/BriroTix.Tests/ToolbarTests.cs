using System.IO.Pipes;
using System.Runtime.InteropServices;
using BriroTix.Ipc;
using WcR4;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// The elevated helper sends a window's toolbar settings over "WINTOP_ADMINHELPER_TB"; the normal
/// instance reads them with PipeClient. The server end here writes the bytes PipeCommandServer
/// writes (the marshaled struct), since that class needs a WPF DispatcherTimer and Windows pipe
/// security, which these machines don't have.
/// </summary>
public class ToolbarTests
{
    [Fact]
    public async Task WindowSettingsCrossTheToolbarPipeUnchanged()
    {
        string name = "BRIROTIX_TEST_TB_" + Guid.NewGuid().ToString("N");
        var sent = new ToolbarEventArgs
        {
            NcBh = 0x10A2C, OcBx = true, mcB2 = true, zcBG = true, XcBi = true, vcB8 = 0.25, RcB9 = 7,
            rcBT = 0.5, kcBN = true, ecBS = 0.75, BcBL = 0.125, ccBQ = true, NcB7 = true, dcBH = true,
            vcBw = 0xC0, AcBK = true
        };
        var received = new TaskCompletionSource<ToolbarEventArgs>();
        var client = new PipeClient<ToolbarEventArgs>(name, message => received.TrySetResult(message), null);
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var waiting = server.WaitForConnectionAsync();
        client.Connect();
        await waiting;
        client.StartListening();

        var bytes = new byte[Marshal.SizeOf<ToolbarEventArgs>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(sent, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        await server.WriteAsync(bytes);

        Assert.Equal(sent, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        client.Release();
    }
}
