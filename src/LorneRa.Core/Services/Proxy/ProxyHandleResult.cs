namespace LorneRa.Core.Services.Proxy;

/// <summary>
/// How a proxy handler dealt with a request. NotHandled means the request was not one for that
/// handler, and nothing was written to the response.
/// </summary>
public enum ProxyHandleResult
{
    Success,
    NotHandled,
    BadGateway,
    GatewayTimeout
}
