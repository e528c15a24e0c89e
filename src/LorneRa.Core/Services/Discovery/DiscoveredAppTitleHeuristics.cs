using System.Text.RegularExpressions;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Tells a page title that names an app from boilerplate, error and server placeholder titles.
/// </summary>
internal static partial class DiscoveredAppTitleHeuristics
{
    private static readonly string[] PlaceholderTitles =
    [
        "document",
        "untitled",
        "index",
        "home",
        "localhost",
        "loading",
        "loading...",
        "error",
        "not found",
        "welcome to nginx!",
        "apache2 ubuntu default page: it works",
        "iis windows",
        "iis windows server"
    ];

    public static bool HasMeaningfulTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var trimmed = title.Trim();
        return !PlaceholderTitles.Contains(trimmed, StringComparer.OrdinalIgnoreCase)
               && !StatusTitle().IsMatch(trimmed)
               && !trimmed.StartsWith("Index of /", StringComparison.OrdinalIgnoreCase)
               && !trimmed.StartsWith("Directory listing for", StringComparison.OrdinalIgnoreCase);
    }

    // "404 Not Found", "502 Bad Gateway", "Error 500" and the like.
    [GeneratedRegex(@"^(error\s*)?[1-5]\d\d\b", RegexOptions.IgnoreCase)]
    private static partial Regex StatusTitle();
}
