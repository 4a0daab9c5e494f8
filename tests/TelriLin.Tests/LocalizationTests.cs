/*
 * Exercises GamesNativeLocalization.Text: how a locale tag picks a message catalog, how
 * TELRILIN_LOCALE overrides the UI culture, how placeholders are filled, and that a missing key
 * throws.
 */
using System.Globalization;
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Region and script parts count: zh-TW and zh-Hant-HK pick traditional Chinese, zh and zh-SG
    /// pick simplified, and no-NO picks Norwegian, while zh-twx and nn fall back to English.
    /// </summary>
    [Theory]
    [InlineData("de_AT", "Beenden")]
    [InlineData("zh-TW", "結束")]
    [InlineData("zh-Hant-HK", "結束")]
    [InlineData("zh-SG", "退出")]
    [InlineData("zh", "退出")]
    [InlineData("zh-twx", "Quit")]
    [InlineData("no-NO", "Avslutt")]
    [InlineData("nn", "Quit")]
    public void LocaleTagsChooseTheCatalog(string locale, string expected)
    {
        Assert.Equal(expected, GamesNativeLocalization.Text("common.quit", locale: locale));
    }

    [Fact]
    public void OverrideReplacementsAndMissingKeys()
    {
        // The variable and the UI culture are both process-wide, so they are saved here and
        // restored in finally.
        var previous = (Environment.GetEnvironmentVariable("TELRILIN_LOCALE"), CultureInfo.CurrentUICulture);
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Environment.SetEnvironmentVariable("TELRILIN_LOCALE", "fr-CA");
            Assert.Equal("Quitter", GamesNativeLocalization.Text("common.quit"));
            // A whitespace-only override is ignored, so the German UI culture decides.
            Environment.SetEnvironmentVariable("TELRILIN_LOCALE", " ");
            Assert.Equal("Beenden", GamesNativeLocalization.Text("common.quit"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELRILIN_LOCALE", previous.Item1);
            CultureInfo.CurrentUICulture = previous.Item2;
        }

        // Only the exact-case 'command' placeholder is filled; the 'Command' entry has no effect.
        Assert.Equal(
            "copy failed while installing the Games update.",
            GamesNativeLocalization.Text("updater.commandFailed", new Dictionary<string, string> { ["command"] = "copy", ["Command"] = "x" }, "en"));
        var error = Assert.Throws<InvalidOperationException>(() => GamesNativeLocalization.Text("startup.missing", locale: "ja"));
        Assert.EndsWith("ja:startup.missing", error.Message);
    }
}
