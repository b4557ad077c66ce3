using System.Reflection;
using AppLifecycle;
using FeedServer;
using Xunit;

namespace BriroTix.Tests;

/// <summary>The update check against the feed stand-in on 127.0.0.1.</summary>
[Collection("Settings")]
public class UpdateCheckTests : TempSettingsFolder
{
    private readonly string releases = Directory.CreateTempSubdirectory().FullName;
    private readonly ReleaseFeedServer server;
    private readonly Version running = Assembly.GetEntryAssembly().GetName().Version;

    public UpdateCheckTests()
    {
        server = new ReleaseFeedServer(releases);
        AppController.UpdateFeedAddress = server.BaseAddress + "/category/stable_versions_win10_2004/feed/";
    }

    // AppController's constructor and check name WPF types (StartupEventArgs, Window) that the tests
    // can't compile against; both are called with null, as the program does for a silent check.
    // As ShellApplication.LoadAppManager does on a desktop start, the controller becomes the app
    // manager, whose version text goes into the check's user agent.
    internal static AppController NewController()
    {
        var controller = (AppController)typeof(AppController).GetConstructors()[0].Invoke(new object[] { null });
        typeof(AppCore.ShellApplication).GetMethod("SetAppManager", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { controller });
        return controller;
    }

    private static Task<bool?> Check(AppController controller) =>
        (Task<bool?>)typeof(AppController).GetMethod(nameof(AppController.CheckForUpdatesAsync)).Invoke(controller, new object[] { null, false });

    private void Release(string title, string link) =>
        File.WriteAllText(Path.Combine(releases, title), "download_link=" + link);

    [Fact]
    public async Task NewerReleaseIsFoundWithItsLink()
    {
        var newer = $"{running.Major + 1}.0.0";
        Release(newer, "https://downloads.example/setup.exe");
        Release("0.0.1", "https://downloads.example/old.exe");
        var controller = NewController();

        Assert.True(await Check(controller));
        Assert.Equal(newer, controller.GetLatestVersion());
        Assert.Equal("https://downloads.example/setup.exe", typeof(AppController).GetField("_UpdateLink", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller));
    }

    [Fact]
    public async Task NoNewerReleaseAndBetasAreSkipped()
    {
        Release("0.0.1", "https://downloads.example/old.exe");
        Release($"{running.Major + 1}.0.0-beta", "https://downloads.example/beta.exe");
        var controller = NewController();

        Assert.False(await Check(controller));
        Assert.Null(controller.GetLatestVersion());
    }

    [Fact]
    public async Task UnreachableFeedGivesNoAnswer()
    {
        var stopped = new ReleaseFeedServer(releases);
        stopped.Dispose();
        AppController.UpdateFeedAddress = stopped.BaseAddress + "/feed/";
        Assert.Null(await Check(NewController()));
    }

    public override void Dispose()
    {
        server.Dispose();
        Directory.Delete(releases, true);
        base.Dispose();
    }
}
