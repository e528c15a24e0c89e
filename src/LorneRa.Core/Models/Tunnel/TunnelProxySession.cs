using System.Security.Cryptography;

namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Secret is a random key, made once per route, for the visitor identity hashes and password
/// session cookies of that route.
/// </summary>
public sealed class TunnelProxySession
{
    public byte[] Secret { get; } = RandomNumberGenerator.GetBytes(32);
}
