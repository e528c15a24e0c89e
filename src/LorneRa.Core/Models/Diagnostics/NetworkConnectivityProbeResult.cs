namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// Succeeded means the target answered with a success status. StatusCode is set whenever an HTTP
/// answer came back; Error says why the probe failed.
/// </summary>
public sealed record NetworkConnectivityProbeResult
{
    public required Uri Target { get; init; }

    public bool Succeeded { get; init; }

    public int? StatusCode { get; init; }

    public string? Error { get; init; }

    public TimeSpan Elapsed { get; init; }

    public override string ToString()
    {
        var outcome = Succeeded ? "ok" : "failed";
        var status = StatusCode is { } code ? $" HTTP {code}" : string.Empty;
        var error = Error is null ? string.Empty : $": {Error}";
        return $"GET {Target} {outcome}{status}{error} ({Elapsed.TotalMilliseconds:0} ms)";
    }
}
