using System.Reflection;
using System.Runtime.CompilerServices;
using ScreenPositioning;
using Xunit;
using Capture;

namespace BriroTix.Tests;

/// <summary>
/// The capture engine's mover loop: stop, restart and the crash handler's suspend/resume. One
/// element without a target keeps the loop going; its first ticks touch no window.
/// </summary>
public class AnchorEngineTests
{
    private readonly CaptureAnchorEngine engine = new();

    public AnchorEngineTests()
    {
        var elements = (List<WpfScreenElement>)typeof(CaptureAnchorEngine).GetField("_autoMoveElements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
        elements.Add((WpfScreenElement)RuntimeHelpers.GetUninitializedObject(typeof(WpfScreenElement)));
    }

    private Thread MoverThread() => (Thread)typeof(CaptureAnchorEngine).GetField("_autoMoveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);

    [Fact]
    public void RestartThenStopEndsBothLoops()
    {
        engine.StartMoverThread();
        var first = MoverThread();
        engine.StartMoverThread();
        var second = MoverThread();
        engine.StopThread();

        Assert.True(first.Join(3000));
        Assert.True(second.Join(3000));
    }

    // Removing the only element ends the loop at the tick that runs the removal.
    [Fact]
    public void SuspendedLoopRunsNoTickUntilResumed()
    {
        engine.StartMoverThread();
        var thread = MoverThread();
        engine.Suspend();
        engine.RemoveElement(null);

        Assert.False(thread.Join(2500));
        engine.Resume();
        Assert.True(thread.Join(3000));
    }
}
