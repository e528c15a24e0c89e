/*
 * Assembles a TunnelProxyService from concrete collaborators, with a LocalHttpServer as the origin
 * app. Tests get visitor clients whose connections all land on the proxy's loopback port whatever
 * host the URL names, so public host names reach the proxy only through the Host header. The
 * password gate and the proxy share one response writer and one client identity provider.
 * Passwords and Traffic are exposed so tests can create protections and read counts. Dispose stops
 * the proxy before the app.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Tunnel;
using LorneRa.Tests.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Tests.Proxy;

/// <summary>
/// The real proxy with its real parts, a local app behind it (echoing HTTP, and a WebSocket echo
/// on /ws), and clients that reach the proxy for any public host name, as cloudflared would.
/// </summary>
internal sealed class ProxyTestKit : IDisposable
{
    /// <summary>
    /// App, Traffic and Passwords are set by their initializers before this body runs, so they can
    /// be wired in here.
    /// </summary>
    public ProxyTestKit()
    {
        // Any path without its own mapping answers with the raw URL and X-Forwarded-Host. This
        // lets tests confirm both the forwarded path and the public host the proxy passed on.
        App.Fallback = async context =>
        {
            var body = $"app {context.Request.RawUrl} forwarded-host={context.Request.Headers["X-Forwarded-Host"]}";
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
        };
        // Echoes each frame with its type and end-of-message flag until the client sends a close,
        // then completes the close handshake.
        App.Map("/ws", async context =>
        {
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[1024];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }

                // Only the received count is sent back, so each frame of up to 1024 bytes echoes
                // byte for byte.
                await socket.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, CancellationToken.None);
            }
        });
        var writer = new ProxyLocalResponseWriter();
        var identities = new ProxyClientIdentityProvider();
        var attemptPolicy = new TunnelPasswordAttemptPolicy();
        Proxy = new TunnelProxyService(
            new TunnelProxyRouteStore(),
            new HttpProxyHandler(),
            new WebSocketProxyHandler(),
            NullProxyLogger.Instance,
            writer,
            new ProxyPasswordAccessGate(
                writer,
                new ProxyPasswordAttemptLimiter(TimeProvider.System, attemptPolicy),
                Passwords,
                identities,
                TimeProvider.System),
            NullLogger<TunnelProxyService>.Instance,
            Traffic,
            identities);
    }

    public LocalHttpServer App { get; } = new();

    public PublicLinkTrafficStatsService Traffic { get; } = new(TimeProvider.System);

    /// <summary>
    /// The password gate is given this same instance, so protections created here are the ones it
    /// checks.
    /// </summary>
    public TunnelPasswordProtectionService Passwords { get; } =
        new(new TunnelPasswordAttemptPolicy(), new TunnelPasswordSessionPolicy());

    public TunnelProxyService Proxy { get; }

    /// <summary>
    /// Sends every connection to the proxy, whatever host the URL names; the visitor is 203.0.113.7.
    /// </summary>
    public async Task<SocketsHttpHandler> CreateVisitorHandlerAsync()
    {
        // Only the port is taken from the proxy's URL, because the connect callback below dials
        // loopback itself.
        var port = new Uri(await Proxy.EnsureStartedAsync()).Port;
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await socket.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
                // ownsSocket makes disposing the stream close the socket too.
                return new NetworkStream(socket, ownsSocket: true);
            }
        };
    }

    public async Task<HttpClient> CreateVisitorAsync()
    {
        var client = new HttpClient(await CreateVisitorHandlerAsync());
        client.DefaultRequestHeaders.Add("CF-Connecting-IP", "203.0.113.7");
        return client;
    }

    /// <summary>
    /// Sends one text message over a WebSocket on the public host and returns the echo.
    /// </summary>
    public async Task<string> EchoOverWebSocketAsync(string publicHost, string message)
    {
        using var socket = new ClientWebSocket();
        // The handshake carries the same visitor header as the HTTP client, so the proxy sees one
        // visitor across both.
        socket.Options.SetRequestHeader("CF-Connecting-IP", "203.0.113.7");
        // The invoker supplies the redirecting handler, so the WebSocket handshake to the public
        // host also lands on the proxy.
        using var invoker = new HttpMessageInvoker(await CreateVisitorHandlerAsync());
        // One ten-second budget covers connect, send, receive and close together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri($"ws://{publicHost}/ws"), invoker, timeout.Token);
        await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, timeout.Token);
        var buffer = new byte[1024];
        // A single receive is enough for a short message that the app echoes as one frame.
        var received = await socket.ReceiveAsync(buffer, timeout.Token);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, received.Count);
    }

    public void Dispose()
    {
        Proxy.Dispose();
        App.Dispose();
    }

    /// <summary>
    /// Writes an executable shell script that stands in for cloudflared.
    /// </summary>
    public static string WriteScript(string directory, string name, string body)
    {
        var path = Path.Combine(directory, name);
        // The shebang is prepended here, so body holds only the commands.
        File.WriteAllText(path, "#!/bin/sh\n" + body);
        if (!OperatingSystem.IsWindows())
        {
            // Owner read, write and execute are enough for the test to run the script; Windows has
            // no Unix file mode.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return path;
    }
}
