/*
 * Replaces every ordinal, case-sensitive occurrence of the trimmed tunnel token in a line with a
 * fixed placeholder. Null or empty lines, and blank tokens, return the line unchanged.
 */
namespace LorneRa.Core.Services.Host.Tunnel;

internal static class ManagedTunnelTokenRedactor
{
    private const string Replacement = "<redacted tunnel token>";

    public static string Redact(string line, string tunnelToken)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrWhiteSpace(tunnelToken))
        {
            return line;
        }

        var normalized = tunnelToken.Trim();
        return string.IsNullOrEmpty(normalized)
            ? line
            : line.Replace(normalized, Replacement, StringComparison.Ordinal);
    }
}
