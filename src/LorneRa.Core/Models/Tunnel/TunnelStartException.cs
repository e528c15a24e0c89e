namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A tunnel start that failed for a known reason.
/// </summary>
public sealed class TunnelStartException : Exception
{
    public TunnelStartException(
        TunnelStartFailureClassification classification,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Classification = classification;
    }

    public TunnelStartFailureClassification Classification { get; }

    public TunnelStartFailureReason Reason => Classification.Reason;
}
