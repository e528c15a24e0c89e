namespace LorneRa.Core.Models.System;

/// <summary>
/// What is known about the process that owns a listening port; all six values form its owner signature.
/// </summary>
public sealed class ProcessMetadata
{
    public int ProcessId { get; init; }

    public string? ProcessName { get; init; }

    public string? UserName { get; init; }

    public bool IsServiceProcess { get; init; }

    public bool IsSystemAccount { get; init; }

    public bool IsUserInteractiveProcess { get; init; }
}
