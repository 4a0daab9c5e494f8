/*
 * Table test for GamesLeagueLinks. IsEntryUri accepts only the league root, either bare or under a
 * supported locale prefix, while IsPageUri also accepts subpages and a fragment.
 */
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public class LeagueLinksTests
{
    /// <summary>
    /// Each row gives the expected (entry, page) pair. A query string, a missing trailing slash, an
    /// unknown or 'en' prefix, plain http, an explicit port, user info or another host fails both
    /// checks.
    /// </summary>
    [Theory]
    [InlineData("https://syrivio.games/league/", true, true)]
    [InlineData("https://syrivio.games/de/league/", true, true)]
    [InlineData("https://syrivio.games/league/rules/#top", false, true)]
    [InlineData("https://syrivio.games/zh-hant/league/privacy/", false, true)]
    [InlineData("https://syrivio.games/league/#top", false, true)]
    [InlineData("https://syrivio.games/league/?ref=1", false, false)]
    [InlineData("https://syrivio.games/league", false, false)]
    [InlineData("https://syrivio.games/xx/league/", false, false)]
    [InlineData("https://syrivio.games/en/league/", false, false)]
    [InlineData("http://syrivio.games/league/", false, false)]
    [InlineData("https://syrivio.games:444/league/", false, false)]
    [InlineData("https://user@syrivio.games/league/", false, false)]
    [InlineData("https://www.syrivio.games/league/", false, false)]
    public void OnlyLeaguePagesOnTheSiteAreAccepted(string value, bool entry, bool page)
    {
        Assert.Equal((entry, page), (GamesLeagueLinks.IsEntryUri(value), GamesLeagueLinks.IsPageUri(value)));
    }
}
