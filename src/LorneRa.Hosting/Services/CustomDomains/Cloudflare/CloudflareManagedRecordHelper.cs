using System;
using System.Collections.Generic;
using System.Linq;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

internal static class CloudflareManagedRecordHelper
{
    private const string MarkerPrefix = "LorneRa";
    private const string MarkerTag = "lornera:managed";

    /// <summary>
    /// The comment carries the "LorneRa" prefix, which IsManagedByLorneRa matches
    /// case-insensitively.
    /// </summary>
    public static string BuildMarkerComment(string stableKey, string tunnelId) =>
        $"{MarkerPrefix} app:{stableKey} tunnel:{tunnelId}";

    public static IReadOnlyList<string> BuildMarkerTags(string stableKey, string tunnelId) =>
        new[]
        {
            MarkerTag,
            $"lornera:app-{SanitizeTagValue(stableKey)}",
            $"lornera:tunnel-{SanitizeTagValue(tunnelId)}"
        };

    /// <summary>
    /// Any tag or comment containing "lornera" in any case counts as managed, so records
    /// marked by hand also match.
    /// </summary>
    public static bool IsManagedByLorneRa(CloudflareDnsRecordSummary record)
    {
        if (record.Tags.Any(tag => tag.Contains("lornera", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(record.Comment) &&
               record.Comment.Contains("lornera", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank values become "unknown"; other characters outside letters, digits, '-' and '_' become
    /// '-', so "My App" becomes "my-app".
    /// </summary>
    private static string SanitizeTagValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        return new string(value
            .Trim()
            .ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-')
            .ToArray());
    }
}
