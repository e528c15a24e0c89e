// cloudflared stand-in: a stand-in for Cloudflare's tunnel client `cloudflared` (its edge can't be reached
// offline), served by stubs/LorneRa.Stubs as the cloudflared release asset, so LorneRa installs and runs it
// like the real program. It logs on stderr in cloudflared's format and, in place of Cloudflare's edge,
// listens on a loopback port ("Stand-in edge listening on ...") and forwards HTTP and WebSocket traffic
// arriving there to the origin, with Host set to the public hostname and CF-Connecting-IP to the caller.
//   cloudflared --version
//   cloudflared tunnel --url <origin> [other flags, ignored]   quick tunnel on https://<label>.trycloudflare.com
//   cloudflared tunnel run --token-file <file> | --token <t>   named tunnel; its ingress comes from the stand-in server
// Environment: LORNERA_STUB_URL (the LorneRa.Stubs server: quick hostnames are registered there for its
// DNS-over-HTTPS, and named tunnels read their ingress from it); LORNERA_STUB_QUICK_TUNNEL_STATUS (e.g. 429:
// the quick-tunnel service refuses with that HTTP status, and the stand-in fails like cloudflared does).
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var version = Assembly.GetExecutingAssembly().GetName().Version!;
var versionText = $"{version.Major}.{version.Minor}.{version.Build}";
if (args.Length == 0 || args.Contains("--version") || args.Contains("-v") || args[0] == "version")
{
    if (args.Length == 0)
    {
        Console.Error.WriteLine("usage: cloudflared tunnel --url <origin> | cloudflared tunnel run --token-file <file> | cloudflared --version");
        return 1;
    }

    Console.WriteLine($"cloudflared version {versionText} (built 2026-04-01-0000 UTC)");
    return 0;
}

var stubUrl = Environment.GetEnvironmentVariable("LORNERA_STUB_URL")?.TrimEnd('/');
using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
using var stopping = new CancellationTokenSource();
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
var runMode = args.Contains("run");
var relaxedJson = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var connectionId = Guid.NewGuid();

Func<Task<Ingress>> loadIngress;
string? quickHostname = null;
if (runMode)
{
    var token = Flag("--token-file") is { } tokenFile ? File.ReadAllText(tokenFile).Trim() : Flag("--token")?.Trim();
    string tunnelId;
    try
    {
        using var document = JsonDocument.Parse(Convert.FromBase64String(token ?? string.Empty));
        tunnelId = document.RootElement.GetProperty("t").GetString()!;
    }
    catch (Exception exception) when (exception is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
    {
        Log("ERR", "Provided Tunnel token is not valid.");
        return 1;
    }

    if (stubUrl is null)
    {
        Log("ERR", "LORNERA_STUB_URL is not set: the stand-in has no server to read the tunnel's ingress from.");
        return 1;
    }

    Log("INF", $"Starting tunnel tunnelID={tunnelId}");
    Log("INF", $"Version {versionText} (stand-in)");
    var cached = Ingress.Empty;
    // The edge asks for the current ingress on every connection, so a later PUT of the configuration takes effect.
    loadIngress = async () =>
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{stubUrl}/stub/tunnels/{tunnelId}/ingress");
        request.Headers.Authorization = new("Bearer", token);
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return Ingress.TunnelGone;
        if (!response.IsSuccessStatusCode || body is null)
            throw new InvalidOperationException(body?["error"]?.ToString() ?? $"status {(int)response.StatusCode}");
        var configVersion = body["version"]!.GetValue<int>();
        if (configVersion != cached.Version)
        {
            Log("INF", $"Updated to new configuration config={JsonSerializer.Serialize(body["config"]?.ToJsonString() ?? "{}", relaxedJson)} version={configVersion}");
            cached = new Ingress(configVersion, (body["config"]?["ingress"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(rule => new Rule(rule["hostname"]?.ToString().ToLowerInvariant(), rule["service"]?.ToString() ?? "http_status:503"))
                .ToArray());
        }

        return cached;
    };

    try
    {
        if (ReferenceEquals(await loadIngress(), Ingress.TunnelGone))
            throw new InvalidOperationException("Tunnel not found");
    }
    catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
    {
        Log("ERR", $"Register tunnel error from server side error=\"{exception.Message}\" connIndex=0");
        return 1;
    }
}
else
{
    var origin = Flag("--url") ?? "http://localhost:8080";
    if (!origin.Contains("://", StringComparison.Ordinal))
        origin = "http://" + origin;
    Log("INF", "Thank you for trying Cloudflare Tunnel. Doing so, without a Cloudflare account, is a quick way to experiment and try it out. (This is the LorneRa stand-in: nothing leaves this machine.)");
    Log("INF", "Requesting new quick Tunnel on trycloudflare.com...");
    if (int.TryParse(Environment.GetEnvironmentVariable("LORNERA_STUB_QUICK_TUNNEL_STATUS"), out var refusedStatus) &&
        refusedStatus is < 200 or > 299)
    {
        // Cloudflare answers a refused request with a plain-text error page, which cloudflared fails to parse.
        var status = $"status_code=\"{refusedStatus} {new HttpResponseMessage((HttpStatusCode)refusedStatus).ReasonPhrase}\"";
        var page = refusedStatus == 429 ? "error code: 1015 " : string.Empty;
        Log("ERR", $"Error unmarshaling QuickTunnel response: {page}{status}");
        Console.Error.WriteLine($"failed to request quick Tunnel: {page}{status}");
        return 1;
    }

    quickHostname = QuickLabel() + ".trycloudflare.com";
    var rules = new Ingress(1, [new Rule(quickHostname, origin)]);
    loadIngress = () => Task.FromResult(rules);
}

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var edge = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

if (quickHostname is not null)
{
    if (stubUrl is not null)
    {
        try
        {
            using var response = await http.PostAsJsonAsync($"{stubUrl}/stub/quick-tunnels", new { hostname = quickHostname, edge });
            response.EnsureSuccessStatusCode();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            Log("ERR", $"Error requesting quick Tunnel: {exception.Message}");
            Console.Error.WriteLine($"failed to request quick Tunnel: {exception.Message}");
            return 1;
        }
    }

    const string created = "Your quick Tunnel has been created! Visit it at (it may take some time to be reachable):";
    var url = $"https://{quickHostname}";
    var width = Math.Max(created.Length, url.Length);
    Log("INF", "+" + new string('-', width + 4) + "+");
    Log("INF", $"|  {created.PadRight(width)}  |");
    Log("INF", $"|  {url.PadRight(width)}  |");
    Log("INF", "+" + new string('-', width + 4) + "+");
    Log("INF", $"Version {versionText} (stand-in)");
}

Log("INF", $"Stand-in edge listening on {edge}");
// Only connIndex=0 is ever registered, while the real cloudflared by default opens four edge
// connections and logs connIndex 0 through 3.
Log("INF", $"Registered tunnel connection connIndex=0 connection={connectionId} event=0 ip=127.0.0.1 location=stub protocol=quic");

try
{
    while (!stopping.IsCancellationRequested)
    {
        var client = await listener.AcceptTcpClientAsync(stopping.Token);
        _ = ServeAsync(client);
    }
}
catch (OperationCanceledException)
{
}

listener.Stop();
if (quickHostname is not null && stubUrl is not null)
{
    try
    {
        using var unregistered = await http.DeleteAsync($"{stubUrl}/stub/quick-tunnels/{quickHostname}");
    }
    catch (HttpRequestException)
    {
    }
}

Log("INF", $"Unregistered tunnel connection connIndex=0 event=0 ip=127.0.0.1");
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    Log("INF", $"Initiating graceful shutdown due to signal {(context.Signal == PosixSignal.SIGTERM ? "terminated" : "interrupt")} ...");
    stopping.Cancel();
}

// One request per connection (Connection: close), or one WebSocket after an upgrade: the head is rewritten,
// then bytes are copied both ways until the origin closes.
async Task ServeAsync(TcpClient client)
{
    using var connection = client;
    var visitor = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.MapToIPv4().ToString();
    var clientStream = client.GetStream();
    try
    {
        var (head, body) = await ReadHeadAsync(clientStream);
        if (head is null)
            return;

        var lines = head.Split("\r\n");
        var headers = lines.Skip(1).Where(line => line.Contains(':')).ToList();
        string? Header(string name) => headers
            .Where(line => line.Split(':', 2)[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(line => line.Split(':', 2)[1].Trim())
            .FirstOrDefault();
        var requestedHost = Header("Host")?.Split(':')[0].ToLowerInvariant();

        Ingress ingress;
        try
        {
            ingress = await loadIngress();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            Log("ERR", $"error=\"failed to read the tunnel configuration: {exception.Message}\"");
            await RespondAsync(clientStream, 502, "Bad Gateway");
            return;
        }

        if (ReferenceEquals(ingress, Ingress.TunnelGone))
        {
            await RespondAsync(clientStream, 530, "error code: 1033");
            return;
        }

        // The real cloudflared matches rules in order, with wildcard hostnames and paths, and
        // sends any unmatched host to the final catch-all rule. Here only exact hostnames match,
        // and an unmatched host falls to the first rule that has any hostname before the last rule
        // is tried.
        var rule = ingress.Rules.FirstOrDefault(candidate => candidate.Hostname == requestedHost)
                   ?? ingress.Rules.FirstOrDefault(candidate => candidate.Hostname is not null)
                   ?? ingress.Rules.LastOrDefault();
        if (rule is null)
        {
            await RespondAsync(clientStream, 503, "No ingress rules were defined.");
            return;
        }

        if (rule.Service.StartsWith("http_status:", StringComparison.Ordinal))
        {
            await RespondAsync(clientStream, int.Parse(rule.Service["http_status:".Length..]), string.Empty);
            return;
        }

        if (!Uri.TryCreate(rule.Service, UriKind.Absolute, out var origin) || origin.Scheme is not ("http" or "https"))
        {
            Log("ERR", $"error=\"unsupported origin service {rule.Service}\"");
            await RespondAsync(clientStream, 502, "Bad Gateway");
            return;
        }

        var isUpgrade = Header("Upgrade") is not null &&
                        (Header("Connection") ?? string.Empty).Contains("upgrade", StringComparison.OrdinalIgnoreCase);
        string[] replaced = isUpgrade
            ? ["Host", "CF-Connecting-IP", "X-Forwarded-For", "X-Forwarded-Proto"]
            : ["Host", "CF-Connecting-IP", "X-Forwarded-For", "X-Forwarded-Proto", "Connection", "Keep-Alive", "Proxy-Connection"];
        var forwardedFor = Header("X-Forwarded-For") is { Length: > 0 } earlier ? $"{earlier}, {visitor}" : visitor;
        var rewritten = new StringBuilder(lines[0]).Append("\r\n");
        foreach (var line in headers.Where(line => !replaced.Contains(line.Split(':', 2)[0].Trim(), StringComparer.OrdinalIgnoreCase)))
            rewritten.Append(line).Append("\r\n");
        rewritten
            .Append($"Host: {rule.Hostname ?? Header("Host")}\r\n")
            .Append($"CF-Connecting-IP: {visitor}\r\n")
            .Append($"X-Forwarded-For: {forwardedFor}\r\n")
            .Append("X-Forwarded-Proto: https\r\n");
        if (!isUpgrade)
            rewritten.Append("Connection: close\r\n");
        rewritten.Append("\r\n");

        using var originClient = new TcpClient();
        Stream originStream;
        try
        {
            await originClient.ConnectAsync(origin.Host, origin.Port);
            originStream = originClient.GetStream();
            if (origin.Scheme == "https")
            {
                var tls = new SslStream(originStream);
                await tls.AuthenticateAsClientAsync(origin.Host);
                originStream = tls;
            }
        }
        catch (Exception exception) when (exception is SocketException or IOException or System.Security.Authentication.AuthenticationException)
        {
            Log("ERR", $"error=\"Unable to reach the origin service. The service may be down or it may not be responding to traffic from cloudflared: {exception.Message}\" originService={rule.Service}");
            await RespondAsync(clientStream, 502, "Bad Gateway");
            return;
        }

        await using (originStream)
        {
            await originStream.WriteAsync(Encoding.Latin1.GetBytes(rewritten.ToString()));
            await originStream.WriteAsync(body);
            var upstream = CopyThenCloseAsync(clientStream, originStream, originClient.Client);
            await originStream.CopyToAsync(clientStream);
            client.Client.Shutdown(SocketShutdown.Send);
            _ = upstream;
        }
    }
    catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
    {
    }
}

// Copies what the caller sends on to the origin and half-closes the origin side when the caller is done.
static async Task CopyThenCloseAsync(Stream from, Stream to, Socket toSocket)
{
    try
    {
        await from.CopyToAsync(to);
        toSocket.Shutdown(SocketShutdown.Send);
    }
    catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
    {
    }
}

// Reads up to the end of the request head; returns the head text and whatever body bytes came with it.
static async Task<(string? Head, byte[] Body)> ReadHeadAsync(Stream stream)
{
    var buffer = new byte[64 * 1024];
    var length = 0;
    while (length < buffer.Length)
    {
        var read = await stream.ReadAsync(buffer.AsMemory(length));
        if (read == 0)
            return (null, []);
        length += read;
        var end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
        if (end >= 0)
            return (Encoding.Latin1.GetString(buffer, 0, end), buffer[(end + 4)..length]);
    }

    return (null, []);
}

static async Task RespondAsync(Stream stream, int status, string body)
{
    var reason = new HttpResponseMessage((HttpStatusCode)status).ReasonPhrase ?? "Error";
    var bytes = Encoding.UTF8.GetBytes(body);
    await stream.WriteAsync(Encoding.Latin1.GetBytes(
        $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
    await stream.WriteAsync(bytes);
}

string? Flag(string name)
{
    for (var index = 0; index < args.Length; index++)
    {
        if (args[index] == name && index + 1 < args.Length)
            return args[index + 1];
        if (args[index].StartsWith(name + "=", StringComparison.Ordinal))
            return args[index][(name.Length + 1)..];
    }

    return null;
}

static void Log(string level, string message) =>
    Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {level} {message}");

// Four random words, like trycloudflare.com's hostnames.
static string QuickLabel()
{
    string[] words =
    [
        "amber", "basin", "cedar", "delta", "ember", "fjord", "grove", "harbor", "island", "jasper", "kettle", "lantern",
        "meadow", "nectar", "orbit", "pepper", "quartz", "river", "saddle", "timber", "umbra", "valley", "willow", "yonder",
        "anchor", "breeze", "canyon", "dune", "echo", "falcon", "glacier", "heron", "indigo", "juniper", "kestrel", "lagoon"
    ];
    return string.Join('-', Enumerable.Range(0, 4).Select(_ => words[RandomNumberGenerator.GetInt32(words.Length)]));
}

/// <summary>Ingress rules in order; hostname null is the catch-all. TunnelGone: the tunnel was deleted.</summary>
internal sealed record Ingress(int Version, Rule[] Rules)
{
    public static readonly Ingress Empty = new(0, []);
    public static readonly Ingress TunnelGone = new(-1, []);
}

internal sealed record Rule(string? Hostname, string Service);
