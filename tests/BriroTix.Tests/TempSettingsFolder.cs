namespace BriroTix.Tests;

/// <summary>
/// Keeps a test's settings.json and cache.json in a fresh temp folder through Settings.FolderPath,
/// starting from default settings. The settings are static, so every class built on this belongs to
/// the "Settings" collection.
/// </summary>
public abstract class TempSettingsFolder : IDisposable
{
    protected readonly string folder = Directory.CreateTempSubdirectory("BriroTixTests_").FullName;

    protected TempSettingsFolder()
    {
        Settings.FolderPath = folder;
        Settings.ReadOnlyMode = false;
        Settings.Save(new Settings());
    }

    public virtual void Dispose() => Directory.Delete(folder, true);
}
