using Interop2;
using Platform;
using Xunit;

namespace BriroTix.Tests;

public class NativeLayerTests
{
    [Fact]
    public void CenteredPointIsOffsetByTheOuterRect()
    {
        // A second monitor right of a 1920-wide primary one.
        var outer = new NativeMethods.NativeRect(1920, 0, 3840, 1080);
        var inner = new NativeMethods.NativeRect(0, 0, 800, 600);
        var point = WindowNative.GetCenteredPoint(outer, inner);
        Assert.Equal(1920 + 560, point.X);
        Assert.Equal(240, point.Y);
    }
}
