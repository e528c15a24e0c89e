/*
 * Three checks for sorting proxied traffic: long-running requests, persistent requests and
 * streaming responses.
 */
using System.Net;
using System.Net.Http;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IProxyTrafficClassifier
{
    bool IsLongRunningHttpRequest(HttpListenerRequest request);

    bool IsPersistentHttpRequest(HttpListenerRequest request);

    bool IsStreamingHttpResponse(HttpResponseMessage response);
}
