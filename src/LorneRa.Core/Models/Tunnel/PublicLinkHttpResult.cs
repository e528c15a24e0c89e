namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// The outcome of requesting a public link; StatusCode is null when no answer came.
/// </summary>
public sealed record PublicLinkHttpResult
{
    public bool Succeeded { get; init; }

    public int? StatusCode { get; init; }

    public TimeSpan Elapsed { get; init; }

    public string? Error { get; init; }
}
