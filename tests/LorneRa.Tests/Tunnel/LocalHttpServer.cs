using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace LorneRa.Tests.Tunnel;

/// <summary>
/// A loopback HTTP server for tests: answers each path with the registered handler and counts the
/// requests per path; other paths go to Fallback or get 404.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Func<HttpListenerContext, Task>> _routes = new();

    public LocalHttpServer()
    {
        // A free port can be taken by another test before it is bound, so a few are tried.
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                _listener.Prefixes.Clear();
            }
        }

        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public ConcurrentDictionary<string, int> Hits { get; } = new();

    /// <summary>
    /// Answers paths with no handler of their own when set.
    /// </summary>
    public Func<HttpListenerContext, Task>? Fallback { get; set; }

    public void Map(string path, Func<HttpListenerContext, Task> handler) => _routes[path] = handler;

    public void MapBytes(string path, byte[] body) => Map(path, context =>
    {
        context.Response.ContentLength64 = body.Length;
        return context.Response.OutputStream.WriteAsync(body).AsTask();
    });

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            Hits.AddOrUpdate(path, 1, (_, count) => count + 1);
            try
            {
                if (_routes.TryGetValue(path, out var handler) || (handler = Fallback) is not null)
                {
                    await handler(context);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
