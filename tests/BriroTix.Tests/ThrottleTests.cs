using Throttling;
using Xunit;

namespace BriroTix.Tests;

public class ThrottleTests
{
    [Fact]
    public void SecondCallWithinTheIntervalIsRefused()
    {
        var throttle = new Throttle(60_000);
        Assert.True(throttle.TryTick());
        Assert.False(throttle.TryTick());
    }
}
