namespace LorneRa.Core.Models.Discovery;

/// <summary>
/// Conservative user-facing safety level for listener shares.
/// </summary>
public enum PortSafetyLevel
{
    /// <summary>The listener looks like a user-started ordinary web service.</summary>
    Safe,

    /// <summary>No strong signal is available, but the listener is not blocked by conservative checks.</summary>
    Unknown,

    /// <summary>The listener should not be shared with a public link.</summary>
    Blocked
}
