// LorneRa.Stubs: a stand-in for the outside servers LorneRa talks to, used by stubs/start-stubs.sh
// (and so by the README's run command and by hand tests) to run the app without the internet.
// It listens on 127.0.0.1 only and serves:
//   /client/v4/...                                 Cloudflare API v4, only the calls CloudflareApiClient makes (CloudflareApi.cs)
//   /repos/cloudflare/cloudflared/releases/latest  GitHub's latest-release JSON; its assets are the cloudflared stand-in
//   /dns-query?name=<host>&type=A                  DNS-over-HTTPS JSON (Accept: application/dns-json)
//   /cdn-cgi/trace                                 the startup connectivity target
//   /stub/...                                      what the cloudflared stand-in needs (quick hostnames, tunnel ingress)
// Options (argument, else environment variable, else default):
//   --port            LORNERA_STUB_PORT            5199 (0 picks a free port)
//   --token           LORNERA_STUB_TOKEN           stub-cloudflare-token (Cloudflare token with every right)
//   --readonly-token  LORNERA_STUB_READONLY_TOKEN  stub-readonly-token (can read, any edit gets 403)
//   --zone            LORNERA_STUB_ZONE            example.test (comma-separated for several)
//   --account-name    LORNERA_STUB_ACCOUNT_NAME    Stub Account
//   --cloudflared-dll LORNERA_STUB_CLOUDFLARED_DLL the built stubs/cloudflared/bin/<config>/net10.0/cloudflared.dll
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LorneRa.Stubs;

var port = int.Parse(Option("--port", "LORNERA_STUB_PORT", "5199"));
var cloudflaredDll = Path.GetFullPath(Option("--cloudflared-dll", "LORNERA_STUB_CLOUDFLARED_DLL", DefaultCloudflaredDll()));
if (!File.Exists(cloudflaredDll))
{
    Console.Error.WriteLine($"cloudflared stand-in not found at {cloudflaredDll}; build stubs/cloudflared or pass --cloudflared-dll.");
    return 1;
}

var cloudflare = new CloudflareApi(
    Option("--token", "LORNERA_STUB_TOKEN", "stub-cloudflare-token"),
    Option("--readonly-token", "LORNERA_STUB_READONLY_TOKEN", "stub-readonly-token"),
    Option("--account-name", "LORNERA_STUB_ACCOUNT_NAME", "Stub Account"),
    Option("--zone", "LORNERA_STUB_ZONE", "example.test").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
// Quick-tunnel hostnames the cloudflared stand-ins registered, with the local edge each listens on.
var quickTunnels = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:O} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

cloudflare.Map(app);

// cloudflared's latest release. The asset (a launcher script for the built stand-in) is made once the
// server knows its own URL, so the stand-in it starts can reach the /stub/ endpoints.
var releaseTag = FormatVersion(AssemblyName.GetAssemblyName(cloudflaredDll).Version);
byte[] launcher = [];
string[] assetNames = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
    // The pinned manifest's Linux asset names; the launcher is the same script for each architecture.
    ? ["cloudflared-linux-amd64", "cloudflared-linux-386", "cloudflared-linux-arm", "cloudflared-linux-arm64"]
    : [];

app.MapGet("/repos/cloudflare/cloudflared/releases/latest", (HttpRequest request) =>
{
    // GitHub refuses API calls that carry no User-Agent.
    if (string.IsNullOrWhiteSpace(request.Headers.UserAgent))
        return Results.Text("Request forbidden by administrative rules. Please make sure your request has a User-Agent header (https://docs.github.com/en/rest/overview/resources-in-the-rest-api#user-agent-required).\n", "text/plain", statusCode: 403);

    var baseUrl = $"{request.Scheme}://{request.Host}";
    var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(launcher));
    return Wire.Json(new
    {
        tag_name = releaseTag,
        name = releaseTag,
        draft = false,
        prerelease = false,
        published_at = "2026-04-01T00:00:00Z",
        html_url = $"{baseUrl}/cloudflare/cloudflared/releases/tag/{releaseTag}",
        assets = assetNames.Select(name => new
        {
            name,
            content_type = "application/octet-stream",
            state = "uploaded",
            size = launcher.Length,
            digest,
            browser_download_url = $"{baseUrl}/cloudflare/cloudflared/releases/download/{releaseTag}/{name}"
        })
    });
});

// Like GitHub, the download URL redirects to where the bytes are stored.
app.MapGet("/cloudflare/cloudflared/releases/download/{tag}/{name}", (string tag, string name, HttpRequest request) =>
    tag == releaseTag && assetNames.Contains(name)
        ? Results.Redirect($"{request.Scheme}://{request.Host}/stub/release-assets/{name}")
        : Results.NotFound());
app.MapGet("/stub/release-assets/{name}", (string name) =>
    assetNames.Contains(name)
        ? Results.File(launcher, "application/octet-stream", name)
        : Results.NotFound());

app.MapGet("/dns-query", async (HttpRequest request) =>
{
    if (!request.Headers.Accept.ToString().Contains("application/dns-json", StringComparison.OrdinalIgnoreCase) &&
        request.Query["ct"] != "application/dns-json")
        return Results.BadRequest();

    var name = request.Query["name"].ToString().Trim().TrimEnd('.').ToLowerInvariant();
    if (name.Length == 0)
        return Results.BadRequest();
    var type = request.Query["type"].ToString().ToUpperInvariant() switch
    {
        "" or "A" or "1" => 1,
        "AAAA" or "28" => 28,
        var other when int.TryParse(other, out var number) => number,
        _ => -1
    };
    if (type < 0)
        return Results.BadRequest();

    var (status, addresses) = await ResolveAsync(name, depth: 0);
    var family = type == 28 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
    var answers = new JsonArray();
    foreach (var address in addresses.Where(address => address.AddressFamily == family && type is 1 or 28))
        answers.Add(new JsonObject { ["name"] = name + ".", ["type"] = type, ["TTL"] = 300, ["data"] = address.ToString() });

    var body = new JsonObject
    {
        ["Status"] = status,
        ["TC"] = false,
        ["RD"] = true,
        ["RA"] = true,
        ["AD"] = false,
        ["CD"] = false,
        ["Question"] = new JsonArray(new JsonObject { ["name"] = name + ".", ["type"] = type })
    };
    if (answers.Count > 0)
        body["Answer"] = answers;
    return Wire.Json(body, contentType: "application/dns-json");
});

app.MapGet("/cdn-cgi/trace", (HttpContext context) =>
{
    var request = context.Request;
    var lines = new StringBuilder()
        .Append($"fl=stub\n")
        .Append($"h={request.Host}\n")
        .Append($"ip={context.Connection.RemoteIpAddress}\n")
        .Append($"ts={(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}\n")
        .Append($"visit_scheme={request.Scheme}\n")
        .Append($"uag={request.Headers.UserAgent}\n")
        .Append("colo=STUB\n")
        .Append($"http={request.Protocol.ToLowerInvariant()}\n");
    return Results.Text(lines.ToString(), "text/plain");
});

// Stand-in-only endpoints for stubs/cloudflared.
app.MapPost("/stub/quick-tunnels", async (HttpRequest request) =>
{
    var body = await Wire.ReadObjectAsync(request);
    var hostname = body?["hostname"]?.GetValue<string>().Trim().ToLowerInvariant();
    var edge = body?["edge"]?.GetValue<string>();
    if (hostname is null || !hostname.EndsWith(".trycloudflare.com", StringComparison.Ordinal) || edge is null)
        return Wire.Json(new { error = "hostname (*.trycloudflare.com) and edge are required" }, 400);
    quickTunnels[hostname] = edge;
    return Wire.Json(new { hostname, edge }, 201);
});
app.MapDelete("/stub/quick-tunnels/{hostname}", (string hostname) =>
    quickTunnels.TryRemove(hostname, out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("/stub/tunnels/{tunnelId}/ingress", (string tunnelId, HttpRequest request) =>
    cloudflare.GetIngressForConnector(tunnelId, Wire.BearerToken(request)));

await app.StartAsync();
var serverUrl = $"http://127.0.0.1:{new Uri(app.Urls.First()).Port}";
launcher = Encoding.UTF8.GetBytes(
    "#!/usr/bin/env bash\n" +
    "# cloudflared stand-in launcher, served by LorneRa.Stubs as the cloudflared release asset.\n" +
    $"export LORNERA_STUB_URL=\"${{LORNERA_STUB_URL:-{serverUrl}}}\"\n" +
    // The apphost keeps the process name "cloudflared", as the app's discovery expects of it.
    $"export DOTNET_ROOT=\"${{DOTNET_ROOT:-{Path.GetDirectoryName(DotnetHost())}}}\"\n" +
    $"exec \"{Path.ChangeExtension(cloudflaredDll, null)}\" \"$@\"\n");
Console.WriteLine($"LorneRa.Stubs listening on {serverUrl} (cloudflared stand-in {releaseTag}: {cloudflaredDll})");
await app.WaitForShutdownAsync();
return 0;

// A and AAAA addresses for a name: records made through the Cloudflare API stand-in, quick-tunnel
// hostnames, else this machine's resolver. Status is the DNS RCODE (0 NOERROR, 2 SERVFAIL, 3 NXDOMAIN).
async Task<(int Status, IReadOnlyList<IPAddress> Addresses)> ResolveAsync(string name, int depth)
{
    if (quickTunnels.ContainsKey(name))
        return (0, [IPAddress.Loopback]);

    var records = cloudflare.FindAddressRecords(name);
    if (records is not null)
    {
        var addresses = new List<IPAddress>();
        foreach (var (proxied, type, content) in records)
        {
            // Proxied records answer with the edge, which here is this machine.
            if (proxied)
                addresses.Add(IPAddress.Loopback);
            else if (type is "A" or "AAAA" && IPAddress.TryParse(content, out var address))
                addresses.Add(address);
            else if (type == "CNAME" && depth < 8)
                addresses.AddRange((await ResolveAsync(content.TrimEnd('.').ToLowerInvariant(), depth + 1)).Addresses);
        }

        return (0, addresses.Distinct().ToArray());
    }

    try
    {
        return (0, await Dns.GetHostAddressesAsync(name));
    }
    catch (SocketException exception) when (exception.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
    {
        return (3, []);
    }
    catch (SocketException)
    {
        return (2, []);
    }
}

string Option(string name, string environmentVariable, string fallback)
{
    var index = Array.IndexOf(args, name);
    if (index >= 0 && index + 1 < args.Length)
        return args[index + 1];
    var fromEnvironment = Environment.GetEnvironmentVariable(environmentVariable);
    return string.IsNullOrWhiteSpace(fromEnvironment) ? fallback : fromEnvironment;
}

// stubs/LorneRa.Stubs/bin/<config>/<tfm>/ -> stubs/cloudflared/bin/<config>/<tfm>/cloudflared.dll
static string DefaultCloudflaredDll()
{
    var baseDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    var tfm = Path.GetFileName(baseDirectory);
    var configuration = Path.GetFileName(Path.GetDirectoryName(baseDirectory)) ?? "Release";
    return Path.Combine(baseDirectory, "..", "..", "..", "..", "cloudflared", "bin", configuration, tfm, "cloudflared.dll");
}

// The dotnet host that runs this server: <root>/shared/Microsoft.NETCore.App/<version>/ -> <root>/dotnet.
static string DotnetHost()
{
    var host = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..", "dotnet"));
    return File.Exists(host) ? host : "dotnet";
}

static string FormatVersion(Version? version) =>
    version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
