/*
 * Holds one tray window placement diagnostic, with the stage, environment, profile, placement,
 * edge offset and window snapshot.
 */
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Services.Tray;

/// <summary>
/// NativeMoveSucceeded stays null unless the caller passes a result.
/// </summary>
internal sealed record TrayWindowPlacementDiagnosticEvent(
    string Stage,
    LinuxDesktopEnvironment Environment,
    LinuxTrayWindowPlacementProfile Profile,
    TrayWindowPlacement Placement,
    double EdgeOffsetDip,
    TrayWindowDiagnosticsSnapshot Window,
    bool? NativeMoveSucceeded = null);
