namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// Every callback may be null; only PublicUrl is required.
/// </summary>
public sealed record PublicLinkHealthMonitorRequest
{
    public required string PublicUrl { get; init; }

    public bool IsPasswordProtected { get; init; }

    public Action<string>? VerificationStarted { get; init; }

    public Action<string, bool>? VerificationPendingChanged { get; init; }

    public Action<string, PublicLinkVerificationResult>? VerificationResultReceived { get; init; }

    public Action<string, bool>? VerificationCompleted { get; init; }
}
