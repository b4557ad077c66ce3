using System.Reflection;
using AppLifecycle;
using FeedServer;
using Xunit;

namespace BriroTix.Tests;

/// <summary>The update check against the feed stand-in on 127.0.0.1.</summary>
public class UpdateCheckTests : IDisposable
{
    private readonly string releases = Directory.CreateTempSubdirectory().FullName;
    private readonly ReleaseFeedServer server;
    private readonly Version running = Assembly.GetEntryAssembly().GetName().Version;

    public UpdateCheckTests()
    {
        server = new ReleaseFeedServer(releases);
        AppController.UpdateFeedAddress = server.BaseAddress + "category/stable_versions_win10_2004/feed/";
    }

    private void Release(string title, string link) =>
        File.WriteAllText(Path.Combine(releases, title), "download_link=" + link);

    [Fact]
    public async Task NewerReleaseIsFoundWithItsLink()
    {
        var newer = $"{running.Major + 1}.0.0";
        Release(newer, "https://downloads.example/setup.exe");
        Release("0.0.1", "https://downloads.example/old.exe");
        var controller = new AppController(null);

        Assert.True(await controller.CheckForUpdatesAsync(null, false));
        Assert.Equal(newer, controller.GetLatestVersion());
    }

    [Fact]
    public async Task NoNewerReleaseAndBetasAreSkipped()
    {
        Release("0.0.1", "https://downloads.example/old.exe");
        Release($"{running.Major + 1}.0.0-beta", "https://downloads.example/beta.exe");
        var controller = new AppController(null);

        Assert.False(await controller.CheckForUpdatesAsync(null, false));
        Assert.Null(controller.GetLatestVersion());
    }

    [Fact]
    public async Task UnreachableFeedGivesNoAnswer()
    {
        AppController.UpdateFeedAddress = "http://127.0.0.1:9/feed/";
        Assert.Null(await new AppController(null).CheckForUpdatesAsync(null, false));
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(releases, true);
    }
}
