using System.Text.Json.Serialization;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare
{
    /// <summary>
    /// Deserialized reference to a tunnel; Id and Name default to empty strings so a missing JSON
    /// field never leaves them null.
    /// </summary>
    internal sealed class CloudflareTunnelReference
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Zone as returned by the API; Account stays null when the response has no "account" object.
    /// </summary>
    internal sealed class CloudflareZone
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("account")]
        public CloudflareAccountReference? Account { get; set; }
    }

    internal sealed class CloudflareAccountReference
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of replacing a tunnel's configuration; only the envelope's success is checked.
    /// </summary>
    internal sealed class CloudflareTunnelConfigurationReference
    {
        [JsonPropertyName("tunnel_id")]
        public string? TunnelId { get; set; }
    }

    /// <summary>
    /// Result of deleting a DNS record; only the envelope's success is checked.
    /// </summary>
    internal sealed class CloudflareDeleteReference
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }
}
