using System.IO.Pipes;
using System.Runtime.InteropServices;
using BriroTix.Ipc;
using IpcMessages;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// The admin helper's side of the pipe (PipeClient) against a server end that writes and reads
/// the same bytes as PipeCommandServer (a marshaled CommandMessage out, an 8-byte IpcMessage
/// back). PipeCommandServer itself needs a WPF DispatcherTimer and Windows pipe security, which
/// these machines don't have.
/// </summary>
public class PipeTests
{
    private static string NewPipeName() => "BRIROTIX_TEST_" + Guid.NewGuid().ToString("N");

    private static byte[] ToBytes<T>(T value)
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        return bytes;
    }

    private static T FromBytes<T>(byte[] bytes)
    {
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
    }

    private static async Task<NamedPipeServerStream> ConnectAsync(string name, PipeClient<CommandMessage> client)
    {
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var waiting = server.WaitForConnectionAsync();
        client.Connect();
        await waiting;
        client.StartListening();
        return server;
    }

    [Fact]
    public async Task CommandFromTheServerReachesTheHandlerAndItsReplyComesBack()
    {
        var name = NewPipeName();
        PipeClient<CommandMessage> client = null;
        var received = new TaskCompletionSource<CommandMessage>();
        client = new PipeClient<CommandMessage>(name, command =>
        {
            received.TrySetResult(command);
            client.SendResponse(new IpcMessage { Status = command.Parameter + 1 });
        }, null);
        using var server = await ConnectAsync(name, client);

        var sent = new CommandMessage(CommandType.MinimizeAllWindows) { Handle = new IntPtr(0x1234), Parameter = 41 };
        await server.WriteAsync(ToBytes(sent));
        var reply = new byte[Marshal.SizeOf<IpcMessage>()];
        await server.ReadExactlyAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        var command = await received.Task;
        Assert.Equal((int)CommandType.MinimizeAllWindows, command.CommandId);
        Assert.Equal(new IntPtr(0x1234), command.Handle);
        Assert.Equal(42, FromBytes<IpcMessage>(reply).Status);
        client.Release();
    }

    [Fact]
    public async Task CommandsWrittenBackToBackAreHandledOneByOne()
    {
        // A batch of queued commands goes out in one burst; each must reach the handler whole.
        var name = NewPipeName();
        var ids = new List<int>();
        var done = new TaskCompletionSource();
        var client = new PipeClient<CommandMessage>(name, command =>
        {
            lock (ids) { ids.Add(command.CommandId); if (ids.Count == 3) done.TrySetResult(); }
        }, null);
        using var server = await ConnectAsync(name, client);

        var burst = new[] { CommandType.EnableToolbar, CommandType.ApplyExclusionMode, CommandType.ReloadSettings }
            .SelectMany(t => ToBytes(new CommandMessage(t))).ToArray();
        await server.WriteAsync(burst);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { (int)CommandType.EnableToolbar, (int)CommandType.ApplyExclusionMode, (int)CommandType.ReloadSettings }, ids);
        client.Release();
    }

    [Fact]
    public async Task DisconnectHandlerRunsWhenTheServerGoesAway()
    {
        var name = NewPipeName();
        var disconnected = new TaskCompletionSource();
        var client = new PipeClient<CommandMessage>(name, _ => { }, () => disconnected.TrySetResult());
        var server = await ConnectAsync(name, client);

        server.Dispose();

        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
