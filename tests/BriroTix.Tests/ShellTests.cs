using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using AppCore;
using AppLifecycle;
using IpcMessages;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// The start's launch roles, single-instance refusal and the admin helper's command dispatch.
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

    [Fact]
    public void NoArgumentIsANormalUnscheduledLaunch()
    {
        var app = Launch();
        Assert.True(app.IsNormalLaunch());
        Assert.False(app.IsScheduledLaunch());
    }

    [Fact]
    public void SchedulerArgumentIsANormalScheduledLaunch()
    {
        var app = Launch("runby_schtasks");
        Assert.True(app.IsNormalLaunch());
        Assert.True(app.IsScheduledLaunch());
    }

    // app_admin_helper, app_admin, app_update_complete and app_update_failed all take this branch;
    // OnStartup's switch on the word then picks the role.
    [Fact]
    public void RoleWordIsNeitherNormalNorScheduled()
    {
        var app = Launch("app_admin_helper");
        Assert.False(app.IsNormalLaunch());
        Assert.False(app.IsScheduledLaunch());
    }

    // The admin helper runs the program itself; the assembly's Location would be BriroTix.dll.
    [Fact]
    public void ElevatedProcessStartsTheRunningProgram() =>
        Assert.Equal(Environment.ProcessPath, Launch().CreateElevatedProcess("app_admin_helper").StartInfo.FileName);

    // Processes under the program's name (ShellApplication.GetAppName); the running instance is one of them.
    private void StartInstances(int count)
    {
        var exe = Path.Combine(folder, "BriroTix");
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        for (var i = 0; i < count; i++)
            started.Add(Process.Start(exe, "30"));
    }

    [Fact]
    public void OnlyInstanceIsNotRefused()
    {
        StartInstances(1);
        Assert.False(Launch().IsAnotherInstanceRunning());
    }

    [Fact]
    public void SecondInstanceIsRefused()
    {
        StartInstances(2);
        Assert.True(Launch().IsAnotherInstanceRunning());
    }

    [Fact]
    public void SecondInstanceIsAllowedWhenMultiInstancesIsOn()
    {
        Settings.Instance.General.AllowMultiInstances = true;
        StartInstances(2);
        Assert.False(Launch().IsAnotherInstanceRunning());
    }

    // ProcessCommand is an instance method of the Application subclass; the unknown id touches
    // no instance state, so an uninitialized instance stands in for the helper's application.
    [Fact]
    public void UnknownCommandIdIsIgnored()
    {
        var helper = RuntimeHelpers.GetUninitializedObject(typeof(ShellApplication));
        var process = typeof(ShellApplication).GetMethod("ProcessCommand", BindingFlags.NonPublic | BindingFlags.Instance);

        process.Invoke(helper, new object[] { new CommandMessage(999) });

        var log = (Logging.AppLogger)typeof(ShellApplication).GetField("Logger", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal("Processing command id 999", log.GetLastMessage());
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
