using System.Net;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// One row of the TCP table in the LISTEN state with the process that owns it.
/// </summary>
internal sealed record WindowsTcpListenerRecord(IPAddress LocalAddress, int Port, int OwningProcessId);

/// <summary>
/// What Windows tells about one process. Session 0 holds services, so only other sessions are
/// interactive. Every value but the id is null or false when the process could not be opened.
/// </summary>
internal sealed record WindowsProcessSnapshot(
    int ProcessId,
    string? ProcessName,
    string? UserName,
    int? SessionId,
    bool IsSystemAccount);

/// <summary>
/// One running service and the process that hosts it.
/// </summary>
internal sealed record WindowsServiceProcessSnapshot(string ServiceName, int ProcessId);
