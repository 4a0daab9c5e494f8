/*
 * Checks that a string is an HTTPS league page address on one fixed host, with an optional leading
 * locale segment. Entry checks admit only the league root. Page checks also admit the rules and
 * privacy pages and allow a fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriLin.Windows;

internal static class GamesLeagueLinks
{
    private static readonly HashSet<string> LocalePaths = new(StringComparer.Ordinal)
    {
        "es",
        "de",
        "fr",
        "it",
        "pt",
        "nl",
        "nb",
        "sv",
        "da",
        "fi",
        "cs",
        "tr",
        "ru",
        "ja",
        "ko",
        "zh-hans",
        "zh-hant"
    };

    internal static bool IsEntryUri(string value) => IsPageUri(value, true);

    internal static bool IsPageUri(string value, bool entryOnly = false)
    {
        // Queries, user info and non-default ports are refused in both modes.
        if (value.Length > 2048 ||
            value.Any(char.IsControl) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !uri.IsWellFormedOriginalString() ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "syrivio.games" ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            entryOnly && !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        var path = uri.AbsolutePath;
        var segments = path.Split('/');
        // For example "/de/league/" splits into "", "de", "league", "", so "de" is dropped and the
        // path becomes "/league/".
        if (segments.Length >= 3 && LocalePaths.Contains(segments[1]))
        {
            path = "/" + string.Join('/', segments.Skip(2));
        }
        return path == "/league/" ||
            !entryOnly && (path == "/league/rules/" || path == "/league/privacy/");
    }
}
