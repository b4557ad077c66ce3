using System.IO;
using BriroTix.HotKeys;
using Xunit;
using static BriroTix.HotKeys.HotKeysManager;

namespace BriroTix.Tests;

/// <summary>
/// The conflict check reads the saved bindings, so the settings live in a temp folder. The keys
/// are taken from the default bindings, so no WPF key type is named here.
/// </summary>
[Collection("Settings")]
public class HotKeyTests : TempSettingsFolder
{
    [Fact]
    public void KeyTakenByAnotherActionIsAConflictAndAFreeKeyIsAccepted()
    {
        var setTopKey = Settings.Instance.HotKeys.ActiveWinSetTop;
        Assert.False(HotKeysManager.IsHotKeyFreeForAction(HotKeyAction.Shrink, setTopKey));

        Settings.Instance.HotKeys.ActiveWinSetTop = null;
        Assert.True(HotKeysManager.IsHotKeyFreeForAction(HotKeyAction.Shrink, setTopKey));
    }

    [Fact]
    public void AnActionsOwnKeyIsNotAConflict()
    {
        Assert.True(HotKeysManager.IsHotKeyFreeForAction(HotKeyAction.SetTop, Settings.Instance.HotKeys.ActiveWinSetTop));
    }
}
