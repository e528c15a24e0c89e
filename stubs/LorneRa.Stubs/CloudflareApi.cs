// Stand-in for Cloudflare API v4 (part of LorneRa.Stubs, used by stubs/start-stubs.sh): only the calls
// LorneRa's CloudflareApiClient makes, over in-memory accounts, zones, DNS records, tunnels, tunnel
// configurations and API tokens, answered in Cloudflare's {success, errors, messages, result} envelope.
// An unknown token gets 401, a token without the right gets 403, an unknown object 404 (or 400 for a zone).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorneRa.Stubs;

internal sealed class CloudflareApi
{
    private readonly object _gate = new();
    private readonly Dictionary<string, ApiToken> _tokens = new(StringComparer.Ordinal);
    private readonly List<Account> _accounts = [];
    private readonly List<Zone> _zones = [];
    private readonly List<DnsRecord> _records = [];
    private readonly List<Tunnel> _tunnels = [];

    public CloudflareApi(string token, string readOnlyToken, string accountName, IEnumerable<string> zoneNames)
    {
        _tokens[token] = new ApiToken(StableId("token:" + token), CanEdit: true);
        _tokens[readOnlyToken] = new ApiToken(StableId("token:" + readOnlyToken), CanEdit: false);
        var account = new Account(StableId("account:" + accountName), accountName);
        _accounts.Add(account);
        foreach (var zoneName in zoneNames)
        {
            var name = zoneName.Trim('.').ToLowerInvariant();
            _zones.Add(new Zone(StableId("zone:" + name), name, account));
        }
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/client/v4");
        api.MapGet("/user/tokens/verify", VerifyToken);
        api.MapGet("/zones", ListZones);
        api.MapGet("/accounts", ListAccounts);
        api.MapGet("/zones/{zoneId}/dns_records", ListDnsRecords);
        api.MapPost("/zones/{zoneId}/dns_records", CreateDnsRecordAsync);
        api.MapDelete("/zones/{zoneId}/dns_records/{recordId}", DeleteDnsRecord);
        api.MapGet("/accounts/{accountId}/cfd_tunnel", ListTunnels);
        api.MapPost("/accounts/{accountId}/cfd_tunnel", CreateTunnelAsync);
        api.MapDelete("/accounts/{accountId}/cfd_tunnel/{tunnelId}", DeleteTunnel);
        api.MapPut("/accounts/{accountId}/cfd_tunnel/{tunnelId}/configurations", PutConfigurationAsync);
        api.MapGet("/accounts/{accountId}/cfd_tunnel/{tunnelId}/configurations", GetConfiguration);
        api.MapGet("/accounts/{accountId}/cfd_tunnel/{tunnelId}/token", GetTunnelToken);
        app.MapFallback("/client/v4/{**rest}", () => Fail(400, 7000, "No route for that URI"));
    }

    /// <summary>Records of a name the DNS-over-HTTPS stand-in answers from; null when no zone holds the name.</summary>
    public IReadOnlyList<(bool Proxied, string Type, string Content)>? FindAddressRecords(string name)
    {
        lock (_gate)
        {
            var matches = _records
                .Where(record => record.Name == name && record.Type is "A" or "AAAA" or "CNAME")
                .Select(record => (record.Proxied, record.Type, record.Content))
                .ToArray();
            return matches.Length == 0 && !_records.Any(record => record.Name == name) ? null : matches;
        }
    }

    /// <summary>The ingress a connector (the cloudflared stand-in) running with this tunnel token gets.</summary>
    public IResult GetIngressForConnector(string tunnelId, string tunnelToken)
    {
        string? accountTag, tokenTunnelId, secret;
        try
        {
            using var document = JsonDocument.Parse(Convert.FromBase64String(tunnelToken));
            accountTag = document.RootElement.GetProperty("a").GetString();
            tokenTunnelId = document.RootElement.GetProperty("t").GetString();
            secret = document.RootElement.GetProperty("s").GetString();
        }
        catch (Exception exception) when (exception is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Wire.Json(new { error = "Unauthorized: Invalid tunnel token" }, 401);
        }

        lock (_gate)
        {
            var tunnel = _tunnels.FirstOrDefault(candidate => candidate.Id == tunnelId && candidate.DeletedAt is null);
            if (tunnel is null)
                return Wire.Json(new { error = "Tunnel not found" }, 404);
            if (tokenTunnelId != tunnel.Id || accountTag != tunnel.AccountId || secret != Convert.ToBase64String(tunnel.Secret))
                return Wire.Json(new { error = "Unauthorized: Invalid tunnel secret" }, 401);
            return Wire.Json(new { tunnel_id = tunnel.Id, version = tunnel.ConfigVersion, config = tunnel.Config?.DeepClone() });
        }
    }

    private IResult VerifyToken(HttpRequest request)
    {
        var token = _tokens.GetValueOrDefault(Wire.BearerToken(request));
        return token is null
            ? Fail(401, 1000, "Invalid API Token")
            : Ok(new { id = token.Id, status = "active" }, message: "This API Token is valid and active");
    }

    private IResult ListZones(HttpRequest request)
    {
        if (Authorize(request, edit: false) is { } failure)
            return failure;
        lock (_gate)
        {
            var name = request.Query["name"].ToString();
            return Page(request, _zones.Where(zone => name.Length == 0 || zone.Name == name.ToLowerInvariant()), 20, ZoneJson);
        }
    }

    private IResult ListAccounts(HttpRequest request)
    {
        if (Authorize(request, edit: false) is { } failure)
            return failure;
        lock (_gate)
            return Page(request, _accounts, 20, account => new { id = account.Id, name = account.Name, type = "standard" });
    }

    private IResult ListDnsRecords(string zoneId, HttpRequest request)
    {
        if (Authorize(request, edit: false) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindZone(zoneId) is not { } zone)
                return ZoneNotFound(request);
            var name = request.Query["name"].ToString().Trim().TrimEnd('.').ToLowerInvariant();
            var type = request.Query["type"].ToString().ToUpperInvariant();
            return Page(
                request,
                _records.Where(record => record.ZoneId == zone.Id &&
                                         (name.Length == 0 || record.Name == name) &&
                                         (type.Length == 0 || record.Type == type)),
                100,
                record => RecordJson(record, zone));
        }
    }

    private async Task<IResult> CreateDnsRecordAsync(string zoneId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        var body = await Wire.ReadObjectAsync(request);
        if (body is null)
            return Fail(400, 6007, "Malformed JSON in request body");

        lock (_gate)
        {
            if (FindZone(zoneId) is not { } zone)
                return ZoneNotFound(request);

            var type = Text(body, "type")?.ToUpperInvariant();
            // Only A, AAAA, CNAME and TXT are accepted here, while Cloudflare also creates other
            // record types such as MX, NS and SRV.
            if (type is not ("A" or "AAAA" or "CNAME" or "TXT"))
                return Fail(400, 9004, "DNS record type is invalid.");
            var name = Text(body, "name")?.Trim().TrimEnd('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(name) || name == "@")
                name = zone.Name;
            else if (name != zone.Name && !name.EndsWith("." + zone.Name, StringComparison.Ordinal))
                name = $"{name}.{zone.Name}";
            // Content is only checked for being non-empty, so an A or AAAA record here may hold
            // text that is not an IP address; Cloudflare rejects such content for those types.
            var content = Text(body, "content")?.Trim();
            if (string.IsNullOrEmpty(content))
                return Fail(400, 9005, "Content for the record is invalid.");
            if (type == "CNAME")
                content = content.TrimEnd('.').ToLowerInvariant();
            var proxied = body["proxied"] is JsonValue proxiedValue && proxiedValue.TryGetValue<bool>(out var isProxied) && isProxied;
            if (proxied && type == "TXT")
                return Fail(400, 9004, "This record type cannot be proxied.");

            var sameName = _records.Where(record => record.ZoneId == zone.Id && record.Name == name).ToArray();
            if (sameName.Any(record => record.Type == type && record.Content == content))
                return Fail(400, 81058, "An identical record already exists.");
            if (type == "CNAME" ? sameName.Length > 0 : sameName.Any(record => record.Type == "CNAME"))
                return Fail(400, 81053, "An A, AAAA, or CNAME record with that host already exists.");

            var now = DateTime.UtcNow;
            // TTL defaults to 1, which means automatic, and any given integer is stored as is,
            // unlike Cloudflare, which accepts only 1 or a value within its allowed range of
            // seconds.
            var record = new DnsRecord(
                Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                zone.Id,
                type,
                name,
                content,
                proxied,
                body["ttl"] is JsonValue ttlValue && ttlValue.TryGetValue<int>(out var ttl) ? ttl : 1,
                Text(body, "comment"),
                body["tags"] is JsonArray tags ? tags.OfType<JsonValue>().Select(tag => tag.ToString()).ToArray() : [],
                now);
            _records.Add(record);
            return Ok(RecordJson(record, zone));
        }
    }

    private IResult DeleteDnsRecord(string zoneId, string recordId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindZone(zoneId) is not { } zone)
                return ZoneNotFound(request);
            var record = _records.FirstOrDefault(candidate => candidate.Id == recordId && candidate.ZoneId == zone.Id);
            if (record is null)
                return Fail(404, 81044, "Record does not exist.");
            _records.Remove(record);
            return Ok(new { id = record.Id });
        }
    }

    private IResult ListTunnels(string accountId, HttpRequest request)
    {
        if (Authorize(request, edit: false) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            var isDeleted = request.Query["is_deleted"].ToString();
            var name = request.Query["name"].ToString();
            return Page(
                request,
                _tunnels.Where(tunnel => tunnel.AccountId == accountId &&
                                         (isDeleted.Length == 0 || (tunnel.DeletedAt is not null) == (isDeleted == "true")) &&
                                         (name.Length == 0 || tunnel.Name == name)),
                20,
                TunnelJson);
        }
    }

    private async Task<IResult> CreateTunnelAsync(string accountId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        var body = await Wire.ReadObjectAsync(request);
        if (body is null)
            return Fail(400, 6007, "Malformed JSON in request body");

        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            var name = Text(body, "name")?.Trim();
            if (string.IsNullOrEmpty(name))
                return Fail(400, 1001, "Tunnel name is required.");
            if (_tunnels.Any(tunnel => tunnel.AccountId == accountId && tunnel.DeletedAt is null && tunnel.Name == name))
                return Fail(409, 1013, "You already have a tunnel with this name.");

            byte[] secret;
            try
            {
                secret = Text(body, "tunnel_secret") is { } given ? Convert.FromBase64String(given) : RandomNumberGenerator.GetBytes(32);
            }
            catch (FormatException)
            {
                return Fail(400, 1003, "Tunnel secret must be base64.");
            }

            var tunnel = new Tunnel(Guid.NewGuid().ToString(), accountId, name, Text(body, "config_src") ?? "local", secret, DateTime.UtcNow);
            _tunnels.Add(tunnel);
            var result = JsonSerializer.SerializeToNode(TunnelJson(tunnel), Wire.Options)!.AsObject();
            result["token"] = BuildTunnelToken(tunnel);
            return Ok(result);
        }
    }

    private IResult DeleteTunnel(string accountId, string tunnelId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            if (FindTunnel(accountId, tunnelId) is not { } tunnel)
                return TunnelNotFound();
            tunnel.DeletedAt = DateTime.UtcNow;
            return Ok(TunnelJson(tunnel));
        }
    }

    private async Task<IResult> PutConfigurationAsync(string accountId, string tunnelId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        var body = await Wire.ReadObjectAsync(request);
        if (body?["config"] is not JsonObject config)
            return Fail(400, 1054, "The request body must hold a config object.");
        if (config["ingress"] is JsonArray { Count: > 0 } ingress)
        {
            if (ingress.Any(rule => rule is not JsonObject ruleObject || string.IsNullOrWhiteSpace(Text(ruleObject, "service"))))
                return Fail(400, 1055, "Every ingress rule needs a service.");
            if (ingress[^1] is JsonObject last && (!string.IsNullOrEmpty(Text(last, "hostname")) || !string.IsNullOrEmpty(Text(last, "path"))))
                return Fail(400, 1056, "The last ingress rule must match all URLs (i.e. it should not have a hostname or path).");
        }

        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            if (FindTunnel(accountId, tunnelId) is not { } tunnel)
                return TunnelNotFound();
            tunnel.Config = config.DeepClone().AsObject();
            tunnel.ConfigVersion++;
            tunnel.ConfigSource = "cloudflare";
            return Ok(ConfigurationJson(tunnel));
        }
    }

    private IResult GetConfiguration(string accountId, string tunnelId, HttpRequest request)
    {
        if (Authorize(request, edit: false) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            return FindTunnel(accountId, tunnelId) is { } tunnel ? Ok(ConfigurationJson(tunnel)) : TunnelNotFound();
        }
    }

    private IResult GetTunnelToken(string accountId, string tunnelId, HttpRequest request)
    {
        if (Authorize(request, edit: true) is { } failure)
            return failure;
        lock (_gate)
        {
            if (FindAccount(accountId) is null)
                return AccountNotFound();
            return FindTunnel(accountId, tunnelId) is { } tunnel ? Ok(BuildTunnelToken(tunnel)) : TunnelNotFound();
        }
    }

    /// <summary>
    /// One edit flag decides every call here for all accounts and zones, whereas Cloudflare tokens
    /// carry separate permission groups, such as DNS edit or tunnel edit, scoped to particular
    /// accounts and zones.
    /// </summary>
    private IResult? Authorize(HttpRequest request, bool edit)
    {
        var token = _tokens.GetValueOrDefault(Wire.BearerToken(request));
        if (token is null)
            return Fail(401, 1000, "Invalid API Token");
        return edit && !token.CanEdit ? Fail(403, 10000, "Authentication error") : null;
    }

    private Zone? FindZone(string zoneId) => _zones.FirstOrDefault(zone => zone.Id == zoneId);

    private Account? FindAccount(string accountId) => _accounts.FirstOrDefault(account => account.Id == accountId);

    private Tunnel? FindTunnel(string accountId, string tunnelId) =>
        _tunnels.FirstOrDefault(tunnel => tunnel.AccountId == accountId && tunnel.Id == tunnelId && tunnel.DeletedAt is null);

    private static IResult ZoneNotFound(HttpRequest request) =>
        Fail(400, 7003, $"Could not route to {request.Path.Value?.Replace("/client/v4", "")}, perhaps your object identifier is invalid?");

    private static IResult AccountNotFound() => Fail(403, 9109, "Unauthorized to access requested resource");

    private static IResult TunnelNotFound() => Fail(404, 1003, "Tunnel not found");

    private static string BuildTunnelToken(Tunnel tunnel) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            a = tunnel.AccountId,
            t = tunnel.Id,
            s = Convert.ToBase64String(tunnel.Secret)
        })));

    /// <summary>
    /// Every zone reports active, full and not paused here, while Cloudflare reports each zone's
    /// own state, such as pending until its name servers are changed.
    /// </summary>
    private static object ZoneJson(Zone zone) => new
    {
        id = zone.Id,
        name = zone.Name,
        status = "active",
        paused = false,
        type = "full",
        account = new { id = zone.Account.Id, name = zone.Account.Name }
    };

    private static object RecordJson(DnsRecord record, Zone zone) => new
    {
        id = record.Id,
        zone_id = zone.Id,
        zone_name = zone.Name,
        name = record.Name,
        type = record.Type,
        content = record.Content,
        proxiable = record.Type != "TXT",
        proxied = record.Proxied,
        ttl = record.Ttl,
        comment = record.Comment,
        tags = record.Tags,
        created_on = record.CreatedOn,
        modified_on = record.CreatedOn
    };

    /// <summary>
    /// Status is fixed at inactive with no connections, even while a connector is fetching ingress
    /// with the tunnel's token, whereas Cloudflare lists live connector connections and reports a
    /// status such as healthy or down.
    /// </summary>
    private static object TunnelJson(Tunnel tunnel) => new
    {
        id = tunnel.Id,
        account_tag = tunnel.AccountId,
        name = tunnel.Name,
        created_at = tunnel.CreatedAt,
        deleted_at = tunnel.DeletedAt,
        connections = Array.Empty<object>(),
        status = "inactive",
        tun_type = "cfd_tunnel",
        config_src = tunnel.ConfigSource,
        remote_config = tunnel.ConfigSource == "cloudflare"
    };

    private static object ConfigurationJson(Tunnel tunnel) => new
    {
        tunnel_id = tunnel.Id,
        account_id = tunnel.AccountId,
        version = tunnel.ConfigVersion,
        config = tunnel.Config?.DeepClone(),
        source = "cloudflare",
        created_at = DateTime.UtcNow
    };

    private static IResult Page<T>(HttpRequest request, IEnumerable<T> items, int defaultPerPage, Func<T, object> toJson)
    {
        var all = items.ToArray();
        var page = int.TryParse(request.Query["page"], out var requestedPage) && requestedPage > 0 ? requestedPage : 1;
        var perPage = int.TryParse(request.Query["per_page"], out var requestedPerPage) && requestedPerPage > 0 ? requestedPerPage : defaultPerPage;
        var slice = all.Skip((page - 1) * perPage).Take(perPage).Select(toJson).ToArray();
        return Ok(slice, new
        {
            page,
            per_page = perPage,
            count = slice.Length,
            total_count = all.Length,
            total_pages = (all.Length + perPage - 1) / perPage
        });
    }

    private static IResult Ok(object? result, object? resultInfo = null, string? message = null)
    {
        var messages = message is null ? Array.Empty<object>() : [new { code = 10000, message }];
        return resultInfo is null
            ? Wire.Json(new { success = true, errors = Array.Empty<object>(), messages, result })
            : Wire.Json(new { success = true, errors = Array.Empty<object>(), messages, result, result_info = resultInfo });
    }

    private static IResult Fail(int status, int code, string message) =>
        Wire.Json(new { success = false, errors = new[] { new { code, message } }, messages = Array.Empty<object>(), result = (object?)null }, status);

    private static string? Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static string StableId(string seed) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(seed)));

    private sealed record ApiToken(string Id, bool CanEdit);

    private sealed record Account(string Id, string Name);

    private sealed record Zone(string Id, string Name, Account Account);

    private sealed record DnsRecord(
        string Id,
        string ZoneId,
        string Type,
        string Name,
        string Content,
        bool Proxied,
        int Ttl,
        string? Comment,
        string[] Tags,
        DateTime CreatedOn);

    private sealed class Tunnel(string id, string accountId, string name, string configSource, byte[] secret, DateTime createdAt)
    {
        public string Id { get; } = id;
        public string AccountId { get; } = accountId;
        public string Name { get; } = name;
        public string ConfigSource { get; set; } = configSource;
        public byte[] Secret { get; } = secret;
        public DateTime CreatedAt { get; } = createdAt;
        public DateTime? DeletedAt { get; set; }
        public JsonObject? Config { get; set; }
        public int ConfigVersion { get; set; }
    }
}

/// <summary>JSON in and out, with property names exactly as written (Cloudflare snake_case, DoH's "Status"/"TTL").</summary>
internal static class Wire
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = null };

    public static IResult Json(object? value, int status = 200, string contentType = "application/json") =>
        Results.Json(value, Options, contentType, status);

    public static string BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
    }

    public static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
