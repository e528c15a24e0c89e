/*
 * Runs an HttpListener on a loopback port and answers the Cloudflare v4 routes that the
 * custom-domain flow calls. Its state lives in the public DnsRecords, Tunnels and TunnelConfigs
 * collections, so tests can seed and inspect it. The constructor binds the listener and starts
 * ServeAsync in the background. For each request, ServeAsync reads the body, Handle checks the
 * bearer token and matches the method and path segments under a lock on the instance, and
 * ServeAsync wraps the outcome in the envelope. Dispose closes the listener, which ends the serve
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LorneRa.Tests.Hosting;

/// <summary>
/// In-test loopback fake of the Cloudflare API v4 calls the custom-domain flow makes: one account
/// "a1" with one zone "z1" (example.com), in-memory DNS records, tunnels and their ingress, and
/// the {success, errors, result} envelope with 401/404 answers.
/// </summary>
internal sealed class FakeCloudflareApi : IDisposable
{
    /// <summary>
    /// Handle accepts only the header "Bearer good-token". Any other Authorization value, or
    /// TokenRevoked being set, gets a 401 on every route, token verification included.
    /// </summary>
    public const string ValidToken = "good-token";
    private readonly HttpListener _listener = new();

    public FakeCloudflareApi()
    {
        // A free port can be taken by another test before it is bound, so a few are tried.
        for (var attempt = 1; ; attempt++)
        {
            // Each attempt probes a new port. Up to five are tried, because the exception filter
            // lets the fifth failure escape the constructor.
            var port = FreeLoopbackPort();
            // BaseUri carries the API prefix that Handle strips, while the listener prefix is the
            // bare origin so that any path reaches the listener.
            BaseUri = new Uri($"http://127.0.0.1:{port}/client/v4/");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                // Clearing the failed prefix keeps the next attempt from listening on two ports.
                _listener.Prefixes.Clear();
            }
        }

        // The serve loop is not awaited; it stops when GetContextAsync throws after Dispose closes
        // the listener.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }
    /// <summary>
    /// Setting this makes every later request fail with 401, as when a token is withdrawn partway
    /// through a flow.
    /// </summary>
    public bool TokenRevoked { get; set; }
    /// <summary>
    /// Holds POSTed record bodies, each with the id that Handle added; Tunnels maps tunnel id to
    /// name, and TunnelConfigs keeps the last config PUT for each tunnel.
    /// </summary>
    public List<JsonObject> DnsRecords { get; } = [];
    public Dictionary<string, string> Tunnels { get; } = [];
    public Dictionary<string, JsonNode?> TunnelConfigs { get; } = [];

    /// <summary>
    /// Binding port 0 makes the OS choose a free loopback port, which is read back and then
    /// released for the caller to bind.
    /// </summary>
    public static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws and the loop returns instead of
            // spinning.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body;
            // Disposing the reader also closes the request stream; the body is empty for GET and
            // DELETE.
            using (var reader = new StreamReader(context.Request.InputStream)) body = await reader.ReadToEndAsync();
            var (status, result, error) = Handle(context.Request, body);
            // success is true for any status below 300. errors holds one {code, message} entry
            // only when Handle returned an error, and in that case result is null.
            var envelope = new JsonObject
            {
                ["success"] = status < 300,
                ["errors"] = error is null ? new JsonArray() : new JsonArray(new JsonObject { ["code"] = status, ["message"] = error }),
                ["messages"] = new JsonArray(),
                ["result"] = result,
            };
            var bytes = Encoding.UTF8.GetBytes(envelope.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it and frees the context for the next request.
            context.Response.Close();
        }
    }

    private (int Status, JsonNode? Result, string? Error) Handle(HttpListenerRequest request, string body)
    {
        // The token is checked before routing, so even unknown paths answer 401 without a valid
        // token.
        if (request.Headers["Authorization"] != $"Bearer {ValidToken}" || TokenRevoked)
            return (401, null, "Authentication error");
        // Strips the API prefix and splits on slashes; for example,
        // /client/v4/zones/z1/dns_records becomes ["zones", "z1", "dns_records"].
        var path = request.Url!.AbsolutePath["/client/v4/".Length..].Split('/');
        // The body is parsed only when non-empty, so json is null for bodiless GET and DELETE
        // requests.
        var json = body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : null;
        // The lock keeps concurrent requests from interleaving their changes to the collections.
        lock (this)
        {
            // Matches method and segments together as a tuple with list patterns; ids other than
            // a1 and z1 fall through to the 404 default.
            switch (request.HttpMethod, path)
            {
                case ("GET", ["user", "tokens", "verify"]):
                    return (200, new JsonObject { ["id"] = "t1", ["status"] = "active" }, null);
                case ("GET", ["zones"]):
                    return (200, new JsonArray(new JsonObject
                    {
                        ["id"] = "z1", ["name"] = "example.com",
                        ["account"] = new JsonObject { ["id"] = "a1", ["name"] = "Acme" },
                    }), null);
                case ("GET", ["accounts"]):
                    return (200, new JsonArray(new JsonObject { ["id"] = "a1", ["name"] = "Acme" }), null);
                case ("GET", ["zones", "z1", "dns_records"]):
                    var name = request.QueryString["name"];
                    // Only records whose name equals the name query value are returned. They are
                    // deep clones, so a caller cannot change the stored records.
                    return (200, new JsonArray(DnsRecords.Where(r => (string?)r["name"] == name).Select(r => r.DeepClone()).ToArray()), null);
                case ("POST", ["zones", "z1", "dns_records"]):
                    // The id is a GUID written as 32 hex digits without dashes, and it is added to
                    // the stored body itself.
                    json!["id"] = Guid.NewGuid().ToString("N");
                    DnsRecords.Add(json);
                    return (200, json.DeepClone(), null);
                case ("DELETE", ["zones", "z1", "dns_records", var recordId]):
                    // RemoveAll returns the number removed; zero means no record had that id, so
                    // the answer is 404.
                    return DnsRecords.RemoveAll(r => (string?)r["id"] == recordId) > 0
                        ? (200, new JsonObject { ["id"] = recordId }, null)
                        : (404, null, "Record not found");
                case ("GET", ["accounts", "a1", "cfd_tunnel"]):
                    return (200, new JsonArray(Tunnels.Select(t => (JsonNode)new JsonObject { ["id"] = t.Key, ["name"] = t.Value }).ToArray()), null);
                case ("POST", ["accounts", "a1", "cfd_tunnel"]):
                    // Tunnel ids are dashed GUID strings, unlike DNS record ids.
                    var newId = Guid.NewGuid().ToString();
                    Tunnels[newId] = (string)json!["name"]!;
                    return (200, new JsonObject { ["id"] = newId, ["name"] = Tunnels[newId] }, null);
                case ("DELETE", ["accounts", "a1", "cfd_tunnel", var tunnelId]):
                    return Tunnels.Remove(tunnelId)
                        ? (200, new JsonObject { ["id"] = tunnelId }, null)
                        : (404, null, "Tunnel not found");
                // The when guard sends unknown tunnel ids to the 404 default instead of storing a
                // config for them.
                case ("PUT", ["accounts", "a1", "cfd_tunnel", var tunnelId, "configurations"]) when Tunnels.ContainsKey(tunnelId):
                    TunnelConfigs[tunnelId] = json!["config"]!.DeepClone();
                    return (200, new JsonObject { ["tunnel_id"] = tunnelId }, null);
                case ("GET", ["accounts", "a1", "cfd_tunnel", var tunnelId, "token"]) when Tunnels.ContainsKey(tunnelId):
                    // The result is a bare JSON string built from the id, so a test can predict
                    // the token for any tunnel.
                    return (200, JsonValue.Create($"token-for-{tunnelId}"), null);
                default:
                    return (404, null, "Not found");
            }
        }
    }
}
