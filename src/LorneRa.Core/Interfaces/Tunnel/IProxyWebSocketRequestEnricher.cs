/*
 * WebSocket form of the request enricher: sets the client socket options from the incoming
 * request, the route and the target URI.
 */
using System.Net;
using System.Net.WebSockets;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyWebSocketRequestEnricher
{
    void Enrich(
        ClientWebSocketOptions outgoing,
        HttpListenerRequest incoming,
        TunnelProxyRoute route,
        Uri target);
}
