/*
 * Two enrichers that leave the outgoing HTTP request or WebSocket client options unchanged. Each
 * has a private constructor, so its Instance property is the only object of that type.
 */
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;

namespace LorneRa.Core.Services.Proxy;

public sealed class NullProxyRequestEnricher : IProxyRequestEnricher
{
    public static NullProxyRequestEnricher Instance { get; } = new();

    private NullProxyRequestEnricher()
    {
    }

    public void Enrich(HttpRequestMessage outgoing, HttpListenerRequest incoming, TunnelProxyRoute route, Uri target)
    {
    }
}

public sealed class NullProxyWebSocketRequestEnricher : IProxyWebSocketRequestEnricher
{
    public static NullProxyWebSocketRequestEnricher Instance { get; } = new();

    private NullProxyWebSocketRequestEnricher()
    {
    }

    public void Enrich(ClientWebSocketOptions outgoing, HttpListenerRequest incoming, TunnelProxyRoute route, Uri target)
    {
    }
}
