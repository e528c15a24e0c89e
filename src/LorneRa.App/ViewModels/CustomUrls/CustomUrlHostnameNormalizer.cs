/*
 * Filters hostname text to ASCII letters, digits, hyphens and dots; NormalizeLabel also trims
 * whitespace and edge dots and lowercases first.
 */
using System.Linq;

namespace LorneRa.App.ViewModels.CustomUrls;

internal static class CustomUrlHostnameNormalizer
{
    public static string NormalizeLabel(string? value)
    {
        // Trimming runs before filtering, so a dot exposed only by removing other characters
        // stays, e.g. "x.!" gives "x.".
        var trimmed = (value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
        return new string(trimmed.Where(IsAllowedInputCharacter).ToArray());
    }

    public static string FilterInput(string? value)
    {
        var raw = value ?? string.Empty;
        return new string(raw.Where(IsAllowedInputCharacter).ToArray());
    }

    public static bool IsAllowedInputCharacter(char ch)
    {
        return (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9') || ch == '-' || ch == '.';
    }
}
