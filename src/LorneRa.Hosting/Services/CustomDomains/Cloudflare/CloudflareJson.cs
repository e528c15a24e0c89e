/*
 * Shared System.Text.Json options: web defaults, case-insensitive property matching, and null
 * properties left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneRa.Hosting.Services.CustomDomains.Cloudflare;

internal static class CloudflareJson
{
    public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
