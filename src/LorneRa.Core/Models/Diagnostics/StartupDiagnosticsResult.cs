namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// What the startup screen shows. IsFatal follows Severity; a healthy result carries no texts.
/// </summary>
public sealed record StartupDiagnosticsResult
{
    public static StartupDiagnosticsResult Healthy { get; } = new();

    public StartupDiagnosticsSeverity Severity { get; init; } = StartupDiagnosticsSeverity.Healthy;

    public bool IsFatal => Severity == StartupDiagnosticsSeverity.Fatal;

    public StartupDiagnosticsIssue Issue { get; init; } = StartupDiagnosticsIssue.None;

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string Hint { get; init; } = string.Empty;

    public StartupDiagnosticsSecondaryAction SecondaryAction { get; init; } =
        StartupDiagnosticsSecondaryAction.None;

    /// <summary>
    /// The button text for SecondaryAction; empty for None.
    /// </summary>
    public string SecondaryActionText => SecondaryAction switch
    {
        StartupDiagnosticsSecondaryAction.CopyDetails => "Copy details",
        StartupDiagnosticsSecondaryAction.OpenLogsFolder => "Open logs",
        _ => string.Empty
    };

    /// <summary>
    /// Plain facts for support (target, status, resolver answers); also written to the logs.
    /// </summary>
    public string TechnicalDetails { get; init; } = string.Empty;

    public static StartupDiagnosticsResult Fatal(
        StartupDiagnosticsIssue issue,
        string title,
        string message,
        string hint,
        string technicalDetails,
        StartupDiagnosticsSecondaryAction secondaryAction = StartupDiagnosticsSecondaryAction.CopyDetails)
    {
        return new StartupDiagnosticsResult
        {
            Severity = StartupDiagnosticsSeverity.Fatal,
            Issue = issue,
            Title = title,
            Message = message,
            Hint = hint,
            TechnicalDetails = technicalDetails,
            SecondaryAction = secondaryAction
        };
    }
}
