namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// All tunnel slots hold active links, so no other app can be published.
/// </summary>
public sealed class TunnelSlotLimitExceededException : Exception
{
    public TunnelSlotLimitExceededException(string message)
        : base(message)
    {
    }
}
