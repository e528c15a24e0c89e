/*
 * Supplies the two sinks for tray window placement diagnostics: a do-nothing singleton, and a
 * console sink that writes each event as one semicolon-separated line to standard error.
 * CreateFromEnvironment reads LORNERA_TRAY_DIAGNOSTICS once and picks between them. Callers can
 * check IsEnabled before they build an event. Missing or blank text fields are printed as n/a, so
 * every line carries the same keys in the same order.
 */
using Avalonia;
using System;

namespace LorneRa.App.Services.Tray;

/// <summary>
/// A shared no-op sink. The private constructor forces use of Instance, and IsEnabled returning
/// false lets callers skip building events entirely.
/// </summary>
internal sealed class NullTrayWindowPlacementDiagnostics : ITrayWindowPlacementDiagnostics
{
    private NullTrayWindowPlacementDiagnostics()
    {
    }

    public static NullTrayWindowPlacementDiagnostics Instance { get; } = new();

    public bool IsEnabled => false;

    public void Log(TrayWindowPlacementDiagnosticEvent diagnosticEvent)
    {
    }
}

internal sealed class ConsoleTrayWindowPlacementDiagnostics : ITrayWindowPlacementDiagnostics
{
    private const string DiagnosticsEnvironmentVariable = "LORNERA_TRAY_DIAGNOSTICS";

    public static ITrayWindowPlacementDiagnostics CreateFromEnvironment()
    {
        // Any value other than the four accepted spellings selects the null sink, including an
        // unset variable (null).
        return IsEnabledValue(Environment.GetEnvironmentVariable(DiagnosticsEnvironmentVariable))
            ? new ConsoleTrayWindowPlacementDiagnostics()
            : NullTrayWindowPlacementDiagnostics.Instance;
    }

    public bool IsEnabled => true;

    public void Log(TrayWindowPlacementDiagnosticEvent diagnosticEvent)
    {
        var window = diagnosticEvent.Window;
        var environment = diagnosticEvent.Environment;

        // The whole event goes out in one WriteLine call, so its fields stay on one line.
        // nativeMove and requested print n/a when null. Scaling keeps at most three decimals, so
        // 1.25 prints as 1.25 and 1.3333 as 1.333.
        Console.Error.WriteLine(
            "[LorneRa.Tray] " +
            $"stage={diagnosticEvent.Stage}; " +
            $"profile={diagnosticEvent.Profile}; " +
            $"placement={diagnosticEvent.Placement}; " +
            $"offsetDip={diagnosticEvent.EdgeOffsetDip}; " +
            $"nativeMove={diagnosticEvent.NativeMoveSucceeded?.ToString() ?? "n/a"}; " +
            $"session={environment.SessionType}; " +
            $"desktop={environment.Desktop}; " +
            $"wm={environment.WindowManager}; " +
            $"distro={FormatNullable(JoinDistro(environment.DistroId, environment.DistroIdLike))}; " +
            $"currentDesktop={FormatNullable(environment.CurrentDesktop)}; " +
            $"desktopSession={FormatNullable(environment.DesktopSession)}; " +
            $"sessionDesktop={FormatNullable(environment.SessionDesktop)}; " +
            $"windowManager={FormatNullable(environment.WindowManagerName)}; " +
            $"visible={window.IsVisible}; " +
            $"position={FormatPixelPoint(window.Position)}; " +
            $"requested={(window.RequestedPosition is { } requested ? FormatPixelPoint(requested) : "n/a")}; " +
            $"handle={FormatNullable(window.PlatformHandle)}; " +
            $"bounds={FormatNullable(window.Bounds)}; " +
            $"frameSize={FormatNullable(window.FrameSize)}; " +
            $"screenSource={FormatNullable(window.ScreenSource)}; " +
            $"workingArea={FormatNullable(window.PrimaryWorkingArea)}; " +
            $"screenBounds={FormatNullable(window.PrimaryBounds)}; " +
            $"scaling={window.PrimaryScaling?.ToString("0.###") ?? "n/a"}");
    }

    /// <summary>
    /// Matching ignores case but does not trim. "TRUE" or "On" enables output, while " 1" or "2"
    /// does not.
    /// </summary>
    internal static bool IsEnabledValue(string? value)
    {
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatPixelPoint(PixelPoint point)
    {
        return $"{point.X},{point.Y}";
    }

    private static string FormatNullable(string? value)
    {
        // A whitespace-only string counts as absent, the same as null.
        return string.IsNullOrWhiteSpace(value) ? "n/a" : value;
    }

    private static string? JoinDistro(string? id, string? idLike)
    {
        // With id "x" and idLike "y" the result is "x (y)". A blank id returns idLike unchanged,
        // possibly null, which FormatNullable then prints as n/a.
        return string.IsNullOrWhiteSpace(id)
            ? idLike
            : string.IsNullOrWhiteSpace(idLike)
                ? id
                : $"{id} ({idLike})";
    }
}
