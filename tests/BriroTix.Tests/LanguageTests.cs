using Unclassified.TxLib;
using Xunit;

namespace BriroTix.Tests;

/// <summary>
/// Reads the program's own dictionary, src/languages.txd, which the test project embeds under the
/// program's resource name (Tx loads from the calling assembly).
/// </summary>
public class LanguageTests
{
    const string Key = "Click Through mode enabled for X windows";

    [Fact]
    public void SwitchingTheLanguageFallsBackToEnglishAndAMissingKeyToItself()
    {
        Tx.LoadFromEmbeddedResource("BriroTix.languages.txd");

        Tx.SetCulture("en");
        Assert.Equal("Click Through mode enabled for {0} windows", Tx.T(Key));

        // The dictionary holds only English entries, so another language shows the English text.
        Tx.SetCulture("de-DE");
        Assert.Equal("Click Through mode enabled for {0} windows", Tx.T(Key));

        Assert.Equal("Not a key of the dictionary", Tx.T("Not a key of the dictionary"));
    }
}
