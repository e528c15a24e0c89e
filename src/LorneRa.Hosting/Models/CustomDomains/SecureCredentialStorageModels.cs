namespace LorneRa.Hosting.Models.CustomDomains;

/// <summary>
/// Outcome of one secure-storage helper process. TimedOut is true when the process was stopped
/// because it ran past its timeout; ExitCode is then -1.
/// </summary>
public sealed record SecureCredentialStorageCommandResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut = false);

/// <summary>
/// Whether secure credential storage works on this machine; Message explains the outcome to the
/// user.
/// </summary>
public sealed record SecureCredentialStorageDiagnosticResult(
    bool IsHealthy,
    string Message);
