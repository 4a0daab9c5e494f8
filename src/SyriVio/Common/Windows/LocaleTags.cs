/*
 * Turns a raw locale tag into one of the supported UI language codes, or null when it is
 * unsupported or null. Chinese is resolved to a script first, and every other tag is judged by its
 * primary subtag alone.
 */
namespace SyriVio.Common.Windows;

internal static class LocaleTags
{
    internal static string? Normalize(string? raw)
    {
        if (raw is null) return null;
        // Both separators and any letter case are accepted, so "zh_TW" is matched as "zh-tw".
        var value = raw.Replace('_', '-').ToLowerInvariant();
        // Traditional regions are checked before the Simplified set; for example "zh-HK-x" returns
        // "zh-Hant".
        if (value == "zh-hant" || value.StartsWith("zh-hant-", StringComparison.Ordinal)
            || value == "zh-tw" || value.StartsWith("zh-tw-", StringComparison.Ordinal)
            || value == "zh-hk" || value.StartsWith("zh-hk-", StringComparison.Ordinal)
            || value == "zh-mo" || value.StartsWith("zh-mo-", StringComparison.Ordinal))
            return "zh-Hant";
        // A bare "zh" defaults to Simplified; other Chinese tags such as "zh-latn" fall through
        // and end up null.
        if (value == "zh" || value == "zh-hans" || value.StartsWith("zh-hans-", StringComparison.Ordinal)
            || value == "zh-cn" || value.StartsWith("zh-cn-", StringComparison.Ordinal)
            || value == "zh-sg" || value.StartsWith("zh-sg-", StringComparison.Ordinal))
            return "zh-Hans";

        // Only the first subtag is kept, so "pt-BR" becomes "pt".
        var language = value.Split('-', 2)[0];
        return language switch
        {
            "en" => "en",
            "es" => "es",
            "de" => "de",
            "fr" => "fr",
            "it" => "it",
            "pt" => "pt",
            "nl" => "nl",
            "nb" => "nb",
            "sv" => "sv",
            "da" => "da",
            "fi" => "fi",
            "cs" => "cs",
            "tr" => "tr",
            "ru" => "ru",
            "ja" => "ja",
            "ko" => "ko",
            // Norwegian macrolanguage no maps to Bokmål. nn remains unsupported.
            "no" => "nb",
            _ => null,
        };
    }
}
