using System.Reflection;
using Directions;
using ScreenPositioning;
using Interop2;
using Locations;
using Monitors;
using VirtualPositioning;
using Xunit;

namespace BriroTix.Tests;

public class FeaturesTests
{
    /// <summary>
    /// An overlay covered by an obstacle moves to its preferred side of it, one pixel clear.
    /// </summary>
    [Theory]
    [InlineData(PreferredSide.Right, 751)]
    [InlineData(PreferredSide.Left, 349)]
    public void CoveredOverlayMovesToItsPreferredSide(PreferredSide side, int expectedX)
    {
        var overlay = new Overlay(side, x: 500, y: 500);
        var obstacle = Obstacle(x: 450, y: 480, width: 300, height: 100);

        Assert.True(TryFindFreePosition(overlay, obstacle, out int x, out int y));
        Assert.Equal((expectedX, 500), (x, y));
    }

    /// <summary>
    /// When the preferred side would leave the work area, the overlay goes to the other side.
    /// </summary>
    [Fact]
    public void PreferredSideOffTheMonitorGivesWayToTheOtherSide()
    {
        var overlay = new Overlay(PreferredSide.Right, x: 1750, y: 500);
        var obstacle = Obstacle(x: 1700, y: 480, width: 200, height: 100);

        Assert.True(TryFindFreePosition(overlay, obstacle, out int x, out int y));
        Assert.Equal((1599, 500), (x, y));
    }

    /// <summary>
    /// With no preferred side the overlay takes the nearest free spot: left by 151 beats right by
    /// 251, which is tried first.
    /// </summary>
    [Fact]
    public void DefaultSideTakesTheNearestFreeSpot()
    {
        var overlay = new Overlay(PreferredSide.Default, x: 500, y: 500);
        var obstacle = Obstacle(x: 450, y: 300, width: 300, height: 500);

        Assert.True(TryFindFreePosition(overlay, obstacle, out int x, out int y));
        Assert.Equal((349, 500), (x, y));
    }

    private static WindowBounds Obstacle(int x, int y, int width, int height)
    {
        var obstacle = new WindowBounds(new IntPtr(2));
        obstacle.SetLeft(x);
        obstacle.SetTop(y);
        obstacle.SetWidth(width);
        obstacle.SetHeight(height);
        return obstacle;
    }

    /// <summary>One pass of the anchor engine's placement rule for one overlay.</summary>
    private static bool TryFindFreePosition(Overlay overlay, WindowBounds obstacle, out int x, out int y)
    {
        var element = new WpfScreenElement(overlay, overlay, new IntPtr(1), overlay.VirtualX, overlay.VirtualY, false);
        MethodInfo method = typeof(ElementPositioner).GetMethod("TryFindFreePosition", BindingFlags.NonPublic | BindingFlags.Static)!;
        object[] args =
        {
            element, new List<WpfScreenElement> { element },
            (IReadOnlyCollection<IAnchorPosition>)new List<IAnchorPosition> { obstacle, element }, 0, 0
        };
        bool found = (bool)method.Invoke(null, args)!;
        x = (int)args[3];
        y = (int)args[4];
        return found;
    }

    /// <summary>A 100x50 overlay on a 1920x1080 work area.</summary>
    private sealed class Overlay : IMonitorPreference, IVirtualPosition
    {
        public Overlay(PreferredSide side, int x, int y)
        {
            PreferredLocation = side;
            VirtualX = x;
            VirtualY = y;
        }

        public IntPtr TargetMonitorHandle => new IntPtr(1);
        public NativeMethods.MonitorInfo TargetMonitorInfoEx { get; } = new() { WorkArea = new NativeMethods.NativeRect(0, 0, 1920, 1080) };
        public PreferredSide PreferredLocation { get; }
        public List<Direction> DirectionPriorities { get; } = new();
        public bool MinMoveMode => false;
        public int Priority => 1;
        public void EnsureInitMoveMode() { }
        public void UnInitAutoMove() { }

        public int VirtualX { get; private set; }
        public int VirtualY { get; private set; }
        public int VirtualXSize => 100;
        public int VirtualYSize => 50;

        public void VirtualEnsurePositionThreadSafe(int virtualX, int virtualY)
        {
            VirtualX = virtualX;
            VirtualY = virtualY;
        }

        public void ResolveVirtualPositionThreadSafe() { }
    }
}
