using System.Net;

namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// The request values a visitor identity is taken from.
/// </summary>
internal sealed record ProxyClientIdentitySource(
    string? CfConnectingIp,
    string? XForwardedFor,
    string? XRealIp,
    IPAddress? RemoteAddress,
    string? UserAgent);
