using System.Diagnostics;
using AppCore;
using AppLifecycle;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// The start's launch roles and single-instance refusal.
/// OnStartup itself (DPI, windows, tray, notifier) needs WPF and is not run here; its role switch
/// rests on AppController.IsNormalLaunch, which is. AppController's constructor names the WPF
/// StartupEventArgs, so it is called by reflection with the test stand-in carrying the arguments.
/// </summary>
[Collection("Settings")]
public class ShellTests : TempSettingsFolder
{
    private readonly List<Process> started = new();

    private static AppController Launch(params string[] args) =>
        (AppController)typeof(AppController).GetConstructors()[0].Invoke(new object[] { new System.Windows.StartupEventArgs { Args = args } });

    // app_admin, app_update_complete and app_update_failed take the role word's branch too;
    // OnStartup's switch on the word then picks the role.
    [Theory]
    [InlineData(new string[0], true, false)]
    [InlineData(new[] { "runby_schtasks" }, true, true)]
    [InlineData(new[] { "app_admin_helper" }, false, false)]
    public void ArgumentsGiveTheLaunchRole(string[] args, bool normal, bool scheduled)
    {
        var app = Launch(args);
        Assert.Equal(normal, app.IsNormalLaunch());
        Assert.Equal(scheduled, app.IsScheduledLaunch());
    }

    // The admin helper runs the program itself; the assembly's Location would be BriroTix.dll.
    [Fact]
    public void ElevatedProcessStartsTheRunningProgram() =>
        Assert.Equal(Environment.ProcessPath, Launch().CreateElevatedProcess("app_admin_helper").StartInfo.FileName);

    // Processes under the program's name (ShellApplication.GetAppName); the running instance is one of them.
    private void StartInstances(int count)
    {
        var exe = Path.Combine(folder, "BriroTix");
        if (!File.Exists(exe))
        {
            File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }
        for (var i = 0; i < count; i++)
            started.Add(Process.Start(exe, "30"));
    }

    [Fact]
    public void OnlyInstanceIsNotRefusedAndASecondOneIs()
    {
        StartInstances(1);
        Assert.False(Launch().IsAnotherInstanceRunning());
        StartInstances(1);
        Assert.True(Launch().IsAnotherInstanceRunning());
    }

    [Fact]
    public void SecondInstanceIsAllowedWhenMultiInstancesIsOn()
    {
        Settings.Instance.General.AllowMultiInstances = true;
        StartInstances(2);
        Assert.False(Launch().IsAnotherInstanceRunning());
    }

    public override void Dispose()
    {
        foreach (var p in started)
        {
            p.Kill();
            p.WaitForExit();
        }
        base.Dispose();
    }
}
