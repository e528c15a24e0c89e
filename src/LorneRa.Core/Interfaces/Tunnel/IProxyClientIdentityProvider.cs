/*
 * Builds the identity of a proxy client from the incoming request and its proxy session.
 */
using System.Net;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyClientIdentityProvider
{
    ProxyClientIdentity Create(HttpListenerRequest request, TunnelProxySession session);
}
