/*
 * Carries an optional error code plus HTTP status number and text, each nullable.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed class CloudflareTunnelErrorInfoRequest
{
    public string? ErrorCode { get; init; }
    public int? HttpStatusCode { get; init; }
    public string? HttpStatusText { get; init; }
}
