namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// What is known about a failed start: the exception, the process output and its exit code.
/// </summary>
public sealed class TunnelStartFailure
{
    public Exception? Exception { get; init; }

    public string Output { get; init; } = string.Empty;

    public int? ExitCode { get; init; }
}
