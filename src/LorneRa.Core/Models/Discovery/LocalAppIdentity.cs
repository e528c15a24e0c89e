using System.Net;

namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// Identity and local-URL rules shared by discovery and the app list. The hosts localhost,
/// 127.0.0.1 and [::1] all count as local, since share URLs use localhost while probes use the
/// loopback addresses.
/// </summary>
public static class LocalAppIdentity
{
    /// <summary>
    /// The key that keeps one row per app across refreshes: the app's fingerprint when it has one,
    /// so a restarted app that moved from 5173 to 5174 keeps its row, else its port.
    /// </summary>
    public static string GetStableKey(LocalApp app) =>
        string.IsNullOrWhiteSpace(app.Fingerprint)
            ? $"port:{app.Port}"
            : $"fingerprint:{app.Fingerprint}";

    /// <summary>
    /// Reads the port of an absolute http(s) URL on a local host; the scheme's default port counts
    /// when none is written.
    /// </summary>
    public static bool TryGetLocalHttpOriginPort(string? url, out int port)
    {
        port = 0;
        if (!TryCreateHttpUri(url, out var uri) || !IsLocalHost(uri!))
        {
            return false;
        }

        port = uri!.Port;
        return true;
    }

    /// <summary>
    /// Resolves a redirect target, relative ones against the probed URL, and returns its origin
    /// when it is an http(s) URL on a local host.
    /// </summary>
    public static bool TryGetLocalHttpRedirectOrigin(string? redirectLocation, string? shareUrl, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(redirectLocation))
        {
            return false;
        }

        // "/login" parses as an absolute file URI on Unix, so only http(s) counts as absolute here.
        if (!TryCreateHttpUri(redirectLocation, out var target))
        {
            if (!TryCreateHttpUri(shareUrl, out var baseUri)
                || !Uri.TryCreate(baseUri, redirectLocation.Trim(), out target)
                || !IsHttpScheme(target))
            {
                return false;
            }
        }

        if (!IsLocalHost(target!))
        {
            return false;
        }

        uri = new Uri(target!.GetLeftPart(UriPartial.Authority));
        return true;
    }

    private static bool TryCreateHttpUri(string? value, out Uri? uri)
    {
        uri = null;
        return !string.IsNullOrWhiteSpace(value)
               && Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
               && IsHttpScheme(uri);
    }

    private static bool IsHttpScheme(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    private static bool IsLocalHost(Uri uri) =>
        string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
}
