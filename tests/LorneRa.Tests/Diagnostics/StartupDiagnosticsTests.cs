/*
 * Runs the real startup diagnostics chain (loopback, proxy and network connectivity checks)
 * against a loopback HTTP server. Through Answer, the server plays both the connectivity target on
 * /cdn-cgi/trace and a JSON DNS-over-HTTPS resolver on /dns-query, and it records each request
 * path. The healthy run points the probe at the server itself. The failing runs point it at a free
 * port, with hosts chosen so each resolver succeeds or fails as the case needs.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LorneRa.Core.Models.Diagnostics;
using LorneRa.Core.Services.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Diagnostics;

public sealed class StartupDiagnosticsTests : IDisposable
{
    /// <summary>
    /// One client serves both the connectivity probe and the comparison resolver. Dispose stops the
    /// server before disposing the client.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly LoopbackHttpServer _server = new(Answer);

    public void Dispose()
    {
        _server.Dispose();
        _httpClient.Dispose();
    }

    [Fact]
    public async Task StartupCheck_PassesWhenTheTargetAnswers()
    {
        var result = await CreateService(new Uri(_server.BaseUri, "cdn-cgi/trace")).RunAsync();

        Assert.False(result.IsFatal);
        Assert.Equal(StartupDiagnosticsIssue.None, result.Issue);
    }

    [Theory]
    // The target's name resolves (an IP literal), so the network works but the target is down.
    [InlineData("127.0.0.1", StartupDiagnosticsIssue.ConnectivityTargetUnreachable)]
    // The system resolver can't find the name, while DNS over HTTPS answers with an A record.
    [InlineData("found.invalid", StartupDiagnosticsIssue.SystemDnsFailed)]
    // Neither resolver finds the name (DNS over HTTPS answers NXDOMAIN).
    [InlineData("missing.invalid", StartupDiagnosticsIssue.NoInternet)]
    public async Task StartupCheck_IsFatalWhenTheTargetIsDown(string host, StartupDiagnosticsIssue issue)
    {
        // GetFreePort returns a port that was just released, so no server is expected to answer at
        // the target.
        var target = new Uri($"http://{host}:{LoopbackHttpServer.GetFreePort()}/cdn-cgi/trace");

        var result = await CreateService(target).RunAsync();

        Assert.True(result.IsFatal);
        Assert.Equal(StartupDiagnosticsSeverity.Fatal, result.Severity);
        Assert.Equal(issue, result.Issue);
        Assert.Equal(StartupDiagnosticsSecondaryAction.CopyDetails, result.SecondaryAction);
        Assert.All(
            new[] { result.Title, result.Message, result.Hint, result.SecondaryActionText },
            text => Assert.False(string.IsNullOrWhiteSpace(text)));
        Assert.Contains(target.ToString(), result.TechnicalDetails);
        // The comparison lookup is sent in every case, even for the IP literal, and the recorded
        // path shows the host and record type it asked for.
        Assert.Contains($"/dns-query?name={host}&type=A", _server.Requests);
    }

    private StartupDiagnosticsService CreateService(Uri target)
    {
        var probe = new NetworkConnectivityProbe(_httpClient, target);
        return new StartupDiagnosticsService(
            new LoopbackDiagnosticsService(new LoopbackListenerProbe()),
            new ProxyDiagnosticsService(new ProxySettingsProvider(), probe),
            new NetworkConnectivityDiagnosticsService(
                probe,
                new SystemDnsResolver(),
                new CloudflareComparisonDnsResolver(_httpClient, new Uri(_server.BaseUri, "dns-query"))),
            NullLogger<StartupDiagnosticsService>.Instance);
    }

    private static (int Status, string Body) Answer(HttpListenerRequest request)
    {
        if (request.Url!.AbsolutePath == "/cdn-cgi/trace")
        {
            return (200, "h=127.0.0.1\nip=127.0.0.1\n");
        }

        // A DNS request without the dns-json Accept header gets 404, so the comparison resolver
        // has to send that header.
        if (request.Url.AbsolutePath != "/dns-query" || request.Headers["Accept"] != "application/dns-json")
        {
            return (404, string.Empty);
        }

        var name = request.QueryString["name"];
        return name!.StartsWith("missing", StringComparison.Ordinal)
            ? (200, "{\"Status\":3}")
            : (200, $$"""
                {"Status":0,"Answer":[
                  {"name":"{{name}}","type":5,"TTL":60,"data":"edge.example."},
                  {"name":"edge.example","type":1,"TTL":60,"data":"127.0.0.1"}]}
                """);
    }

    /// <summary>
    /// A loopback HTTP server for these tests: it answers each request with the handler's status
    /// and body and records the path and query it was asked for.
    /// </summary>
    private sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<HttpListenerRequest, (int Status, string Body)> _handler;

        public LoopbackHttpServer(Func<HttpListenerRequest, (int Status, string Body)> handler)
        {
            _handler = handler;
            // The port is picked before the listener binds it, so the prefix names an exact port.
            // ServeAsync is started without being awaited and runs until Dispose closes the
            // listener.
            BaseUri = new Uri($"http://127.0.0.1:{GetFreePort()}/");
            _listener.Prefixes.Add(BaseUri.ToString());
            _listener.Start();
            _ = ServeAsync();
        }

        public Uri BaseUri { get; }

        public List<string> Requests { get; } = new();

        /// <summary>
        /// Binding port 0 lets the operating system choose a free port. The listener is stopped at
        /// once, so the port is free again when it is returned.
        /// </summary>
        public static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// Serves one request at a time, writing and closing each response before waiting for the
        /// next. Closing the listener makes the pending wait throw one of the caught exceptions,
        /// which ends the loop.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                // The list is locked because this loop runs on pool threads apart from the test
                // that reads it.
                lock (Requests)
                {
                    Requests.Add(context.Request.Url!.PathAndQuery);
                }

                var (status, body) = _handler(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }
    }
}
