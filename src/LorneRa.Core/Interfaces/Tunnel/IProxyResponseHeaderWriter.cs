/*
 * Copies headers from the upstream response onto the listener response, with the route passed in
 * as well.
 */
using System.Net;
using System.Net.Http;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyResponseHeaderWriter
{
    void WriteHeaders(
        HttpResponseMessage source,
        HttpListenerResponse target,
        TunnelProxyRoute route);
}
