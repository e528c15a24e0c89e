namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Hash is a keyed hash of the visitor's address or user agent, never the raw value.
/// </summary>
public sealed record ProxyClientIdentity(string Hash, ProxyClientIdentityKind Kind);
