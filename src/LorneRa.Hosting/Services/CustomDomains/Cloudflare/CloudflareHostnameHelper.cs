/*
 * Normalizes user-entered subdomain text and checks it against DNS label rules before it is joined
 * to a zone.
 */
using System;
using System.Linq;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

internal static class CloudflareHostnameHelper
{
    /// <summary>
    /// Trimming happens before filtering, so " Api_V2.Dev. " becomes "apiv2.dev". But "a.!" keeps
    /// its trailing dot as "a." and then fails validation on the empty last part.
    /// </summary>
    public static string NormalizeLabel(string? hostname) =>
        new string((hostname ?? string.Empty)
            .Trim()
            .Trim('.')
            .ToLowerInvariant()
            .Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.')
            .ToArray());

    public static string BuildFullHostname(string zoneName, string hostnameLabel)
    {
        var zone = zoneName.Trim().Trim('.').ToLowerInvariant();
        var label = NormalizeLabel(hostnameLabel);
        return string.IsNullOrWhiteSpace(label)
            ? zone
            : $"{label}.{zone}";
    }

    public static bool IsLabelSyntaxValid(string hostname)
    {
        var labels = hostname.Split('.', StringSplitOptions.TrimEntries);
        if (labels.Length == 0)
        {
            return false;
        }

        return labels.All(label =>
            label.Length > 0 &&
            label.Length <= 63 &&
            IsAsciiLetterOrDigit(label[0]) &&
            IsAsciiLetterOrDigit(label[^1]) &&
            label.All(ch => IsAsciiLetterOrDigit(ch) || ch == '-'));
    }

    /// <summary>
    /// This accepts ASCII characters only, unlike the char.IsLetterOrDigit filter in
    /// NormalizeLabel, so accented letters survive normalization but make a label invalid.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char ch) =>
        ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
}
