using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Where support logs go and how much they may keep: at most MaxFiles files of MaxFileSizeBytes
/// each, counting the current file.
/// </summary>
public sealed class SupportLogOptions
{
    public required string DirectoryPath { get; init; }

    public int MaxFiles { get; init; } = 3;

    public long MaxFileSizeBytes { get; init; } = 1024L * 1024L;

    public LogLevel MinimumLevel { get; init; } = LogLevel.Information;
}
