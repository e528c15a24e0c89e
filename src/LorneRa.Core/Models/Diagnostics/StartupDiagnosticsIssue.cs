namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// What the startup check found wrong; None on a healthy result.
/// </summary>
public enum StartupDiagnosticsIssue
{
    None,
    LoopbackUnavailable,
    ProxyUnreachable,
    SystemDnsFailed,
    NoInternet,
    ConnectivityTargetUnreachable
}
