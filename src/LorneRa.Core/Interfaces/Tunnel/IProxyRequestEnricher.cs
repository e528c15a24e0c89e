/*
 * Adds data from the incoming listener request, its route and the target URI to the outgoing HTTP
 * request.
 */
using System.Net;
using System.Net.Http;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyRequestEnricher
{
    void Enrich(
        HttpRequestMessage outgoing,
        HttpListenerRequest incoming,
        TunnelProxyRoute route,
        Uri target);
}
