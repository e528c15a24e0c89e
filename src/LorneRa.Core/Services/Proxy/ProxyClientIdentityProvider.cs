/*
 * Derives an opaque, per-session client identifier from a listener request. The source is the
 * first one that yields a parseable IP: CF-Connecting-IP, then the first parseable X-Forwarded-For
 * entry, then X-Real-IP, then a non-loopback remote address. Without any of these it uses the
 * trimmed user agent, and after that a fixed anonymous bucket. The chosen value, prefixed with its
 * kind, is HMAC-SHA256 hashed with the session secret and base64url encoded. The same client
 * therefore gets unrelated identifiers in different sessions, and the identity carries only the
 * hash and kind.
 */
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Interfaces.Tunnel;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorneRa.Core.Services.Proxy;

public sealed class ProxyClientIdentityProvider : IProxyClientIdentityProvider
{
    /// <summary>
    /// Every client with no address and no user agent hashes to this single identity within a
    /// session.
    /// </summary>
    private const string AnonymousClientBucket = "anonymous-client-bucket";

    public ProxyClientIdentity Create(HttpListenerRequest request, TunnelProxySession session)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(session);
        return CreateFromSource(
            new ProxyClientIdentitySource(
                CfConnectingIp: request.Headers["CF-Connecting-IP"],
                XForwardedFor: request.Headers["X-Forwarded-For"],
                XRealIp: request.Headers["X-Real-IP"],
                RemoteAddress: request.RemoteEndPoint?.Address,
                UserAgent: request.UserAgent),
            session);
    }

    /// <summary>
    /// Takes values already pulled from the request.
    /// </summary>
    internal ProxyClientIdentity CreateFromSource(ProxyClientIdentitySource source, TunnelProxySession session)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(session);
        if (TryGetClientAddress(source, out var address))
        {
            return new ProxyClientIdentity(
                Hash(session, ProxyClientIdentityKind.IpAddress, address),
                ProxyClientIdentityKind.IpAddress);
        }

        // Trimming makes user agents that differ only in surrounding whitespace hash the same.
        if (!string.IsNullOrWhiteSpace(source.UserAgent))
        {
            return new ProxyClientIdentity(
                Hash(session, ProxyClientIdentityKind.UserAgent, source.UserAgent.Trim()),
                ProxyClientIdentityKind.UserAgent);
        }

        return new ProxyClientIdentity(
            Hash(session, ProxyClientIdentityKind.Anonymous, AnonymousClientBucket),
            ProxyClientIdentityKind.Anonymous);
    }

    private static bool TryGetClientAddress(ProxyClientIdentitySource source, out string? address)
    {
        // A header that is present but cannot be parsed is skipped and the next source is tried;
        // each Try call resets address.
        if (TryNormalizeIp(source.CfConnectingIp, out address) ||
            TryGetFirstForwardedAddress(source.XForwardedFor, out address) ||
            TryNormalizeIp(source.XRealIp, out address))
        {
            return true;
        }

        // A loopback remote address is not used, so such requests fall through to the user agent.
        if (source.RemoteAddress is not null && !IsLoopback(source.RemoteAddress))
        {
            address = NormalizeIp(source.RemoteAddress);
            return true;
        }

        address = null;
        return false;
    }

    private static bool TryGetFirstForwardedAddress(string? value, out string? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryNormalizeIp(part, out address))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryNormalizeIp(string? value, out string? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(value) ||
            !IPAddress.TryParse(value.Trim(), out var parsed))
        {
            return false;
        }

        address = NormalizeIp(parsed);
        return true;
    }

    private static string NormalizeIp(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        return address.ToString();
    }

    private static bool IsLoopback(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        return IPAddress.IsLoopback(address);
    }

    private static string Hash(TunnelProxySession session, ProxyClientIdentityKind kind, string value)
    {
        var bytes = Encoding.UTF8.GetBytes($"{kind}:{value}");
        return Base64UrlEncode(HMACSHA256.HashData(session.Secret, bytes));
    }

    /// <summary>
    /// Padding is removed, so a 32-byte HMAC becomes 43 characters instead of 44.
    /// </summary>
    private static string Base64UrlEncode(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
