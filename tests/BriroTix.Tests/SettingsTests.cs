using System.IO;
using System.Text.Json;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// settings.json and cache.json are kept in a temp folder through Settings.FolderPath. The
/// settings are static, so every test class that touches them belongs to the "Settings" collection.
/// </summary>
[Collection("Settings")]
public class SettingsTests : TempSettingsFolder
{
    string SettingsFile => Path.Combine(folder, "settings.json");

    // ShellApplication's own methods, called by reflection: its base class is WPF's Application,
    // whose test stand-in the compiler won't take for the real one.
    private static void Shell(string method, params object[] args) =>
        typeof(AppCore.ShellApplication).GetMethod(method).Invoke(null, args);

    // The export writes the file, then shows a toast, which needs WPF here: the toast's failure is rethrown.
    [Fact]
    public void ExportWithLicenceKeyKeepsItAndExportWithoutDropsItButNotFromTheLiveSettings()
    {
        Settings.Instance.Activation.LicenseKey = "KEY-1";
        string withKey = Path.Combine(folder, "with.json"), withoutKey = Path.Combine(folder, "without.json");

        Assert.ThrowsAny<Exception>(() => Shell("ExportSettings", withKey, true));
        Assert.ThrowsAny<Exception>(() => Shell("ExportSettings", withoutKey, false));

        Assert.Equal("KEY-1", Settings.FromFile(withKey).Activation.LicenseKey);
        Assert.Null(Settings.FromFile(withoutKey).Activation.LicenseKey);
        Assert.Equal("KEY-1", Settings.Instance.Activation.LicenseKey);
    }

    [Fact]
    public void ImportReadsAValidFileAndRefusesAFileThatIsNotSettings()
    {
        Settings.Instance.Features.Anchor.IconSize = 44;
        Assert.Equal(44, Settings.FromFile(SettingsFile).Features.Anchor.IconSize);

        string notSettings = Path.Combine(folder, "notes.txt");
        File.WriteAllText(notSettings, "these are not settings");
        Assert.ThrowsAny<JsonException>(() => Settings.FromFile(notSettings));
    }

    [Fact]
    public void RestoreBackupBringsBackTheFileSavedBeforeAFailedImport()
    {
        Settings.Instance.ToolBar.HoverTime = 700;
        Settings.Backup();
        Settings.Instance.ToolBar.HoverTime = 900;

        Settings.RestoreBackup();
        Settings.Load();

        Assert.Equal(700, Settings.Instance.ToolBar.HoverTime);
    }

    // Reset (ShellApplication.ResetSettings) and reload after another instance saved both are Settings.Load.
    [Fact]
    public void LoadDropsUnsavedChangesAndTakesWhatAnotherInstanceSaved()
    {
        Settings.DisableSaving();
        Settings.Instance.General.AllowMultiInstances = true;
        Settings.EnableSaving();
        var other = Settings.Instance.Clone();
        other.General.AllowMultiInstances = false;
        other.General.AskOpacityTooLow = false;
        SettingsFileWriter.Write(SettingsFile, other.ToStringValue());

        Shell("ResetSettings");

        Assert.False(Settings.Instance.General.AllowMultiInstances);
        Assert.False(Settings.Instance.General.AskOpacityTooLow);
    }

    [Fact]
    public void AnUnreadableFileIsRewrittenFromTheLiveSettingsOnLoad()
    {
        Settings.Instance.ToolBar.HoverTime = 650;
        File.WriteAllText(SettingsFile, "{ broken");

        Settings.Load();

        Assert.Equal(650, Settings.Instance.ToolBar.HoverTime);
        Assert.Equal(650, Settings.FromFile(SettingsFile).ToolBar.HoverTime);
    }

    [Fact]
    public void PerAppWindowSettingIsSavedReadBackAndRemoved()
    {
        var ws = new Settings.WindowSettingsType("notepad.exe");
        ws.FeaturesSettings.Opacity.OpacityLevel = 99;
        Settings.Instance.AddWindowSettings(ws);

        Settings.Load();
        Assert.Equal((byte)99, Settings.Instance.GetWindowSettings("notepad.exe").FeaturesSettings.Opacity.OpacityLevel);
        Assert.Null(Settings.Instance.GetWindowSettings("NOTEPAD.EXE"));

        Settings.Instance.RemoveWindowSettings("notepad.exe");
        Settings.Load();
        Assert.Null(Settings.Instance.GetWindowSettings("notepad.exe"));
    }

    [Fact]
    public void SectionSavesOnARealChangeOnly()
    {
        File.Delete(SettingsFile);
        Settings.Instance.Features.Shrink.ShrinkDefaultSize = Settings.Instance.Features.Shrink.ShrinkDefaultSize;
        Assert.False(File.Exists(SettingsFile));

        Settings.Instance.Features.Shrink.ShrinkDefaultSize = 150;
        Assert.Equal(150, Settings.FromFile(SettingsFile).Features.Shrink.ShrinkDefaultSize);
    }

    [Fact]
    public void ReadOnlyModeLeavesTheFileAlone()
    {
        Settings.ReadOnlyMode = true;
        Settings.Instance.Features.Shrink.ShrinkDefaultSize = 150;
        Settings.ReadOnlyMode = false;

        Assert.NotEqual(150, Settings.FromFile(SettingsFile).Features.Shrink.ShrinkDefaultSize);
    }

    [Fact]
    public void CacheIsSavedBesideTheSettingsAndNotWrittenInSyncMode()
    {
        Cache.SyncMode = false;
        Cache.Load();
        Cache.Values.Other.DontAskRateAgain = true;
        Cache.Load();
        Assert.True(Cache.Values.Other.DontAskRateAgain);

        Cache.SyncMode = true;
        Cache.Values.Other.DontAskRateAgain = false;
        Cache.Load();
        Cache.SyncMode = false;
        Assert.True(Cache.Values.Other.DontAskRateAgain);
    }
}
