namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// Whether a listener on 127.0.0.1 accepted a local connection and echoed a few bytes back.
/// </summary>
public sealed record LoopbackProbeResult(bool Succeeded, string? Error);
