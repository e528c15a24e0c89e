/*
 * Logs placement diagnostic events, and IsEnabled can be checked before building one.
 */
namespace LorneRa.App.Services.Tray;

internal interface ITrayWindowPlacementDiagnostics
{
    bool IsEnabled { get; }

    void Log(TrayWindowPlacementDiagnosticEvent diagnosticEvent);
}
