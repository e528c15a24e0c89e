/*
 * Chooses and carries out how the tray popup window is shown and positioned on each operating
 * system. The factory returns a Windows, Linux or generic strategy. The Linux strategy is built
 * from a detected desktop environment, a profile selected from it, and a diagnostics sink chosen
 * by an environment variable. Each strategy wraps the Avalonia window in AvaloniaTrayWindowHandle,
 * which forwards placement to IWindowPositionService and raw moves to a native positioner. The
 * non-generic Linux profiles add a native move after placement, and StrictRemap also schedules a
 * delayed re-placement on the UI thread, which a version counter can cancel.
 */
using Avalonia;
using Avalonia.Controls;
using LorneRa.App.Interfaces.Tray;
using LorneRa.App.Models.Preferences;
using System;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace LorneRa.App.Services.Tray;

public static class TrayWindowPlacementStrategyFactory
{
    /// <summary>
    /// Platform checks run in the order Windows, Linux, then anything else. Linux detection and
    /// profile selection happen once here, so the returned strategy keeps that environment for its
    /// whole lifetime.
    /// </summary>
    public static ITrayWindowPlacementStrategy Create(IWindowPositionService positionService)
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsTrayWindowPlacementStrategy(positionService);
        }

        if (OperatingSystem.IsLinux())
        {
            var environment = LinuxDesktopEnvironmentDetector.Detect();
            var profile = LinuxTrayWindowPlacementProfileSelector.Select(environment);
            var diagnostics = ConsoleTrayWindowPlacementDiagnostics.CreateFromEnvironment();
            return new LinuxTrayWindowPlacementStrategy(positionService, environment, profile, diagnostics);
        }

        return new GenericTrayWindowPlacementStrategy(positionService);
    }
}

/// <summary>
/// Adapter that lets the strategies work against ITrayWindowHandle rather than Window. The
/// four-argument constructor takes the native positioner and screen provider as parameters; the
/// two-argument one uses X11TrayWindowNativePositioner.Instance and
/// CompositeTrayScreenInfoProvider.Default.
/// </summary>
internal sealed class AvaloniaTrayWindowHandle : ITrayWindowHandle
{
    private readonly Window _window;
    private readonly IWindowPositionService _positionService;
    private readonly ITrayWindowNativePositioner _nativePositioner;
    private readonly ITrayScreenInfoProvider _screenInfoProvider;

    public AvaloniaTrayWindowHandle(
        Window window,
        IWindowPositionService positionService,
        ITrayWindowNativePositioner nativePositioner,
        ITrayScreenInfoProvider screenInfoProvider)
    {
        _window = window;
        _positionService = positionService;
        _nativePositioner = nativePositioner;
        _screenInfoProvider = screenInfoProvider;
    }

    public AvaloniaTrayWindowHandle(Window window, IWindowPositionService positionService)
        : this(
            window,
            positionService,
            X11TrayWindowNativePositioner.Instance,
            CompositeTrayScreenInfoProvider.Default)
    {
    }

    public bool IsVisible => _window.IsVisible;

    public PixelPoint Position => _window.Position;

    /// <summary>
    /// Returns whatever the position service reports, which may be null. The strict Linux path then
    /// falls back to the current Position.
    /// </summary>
    public PixelPoint? ApplyPosition(TrayWindowPlacement placement, double edgeOffsetDip)
    {
        return _positionService.Position(_window, placement, edgeOffsetDip);
    }

    public bool TryApplyNativePosition(PixelPoint position)
    {
        // A window without a platform handle passes IntPtr.Zero to the positioner, which decides
        // what to do with it.
        var handle = _window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return _nativePositioner.TryMove(handle, position);
    }

    /// <summary>
    /// Gathers window state and primary-screen data for logging. When the screen provider reports
    /// failure, all four screen fields stay null, so the console sink prints n/a for them.
    /// </summary>
    public TrayWindowDiagnosticsSnapshot CaptureDiagnosticsSnapshot(
        TrayWindowPlacement placement,
        double edgeOffsetDip,
        PixelPoint? requestedPosition)
    {
        var screenInfoAvailable = _screenInfoProvider.TryGetScreenInfo(_window, out var screenInfo);
        var isVisible = _window.IsVisible;
        var position = _window.Position;
        var platformHandle = _window.TryGetPlatformHandle();
        var platformHandleText = FormatPlatformHandle(platformHandle?.Handle ?? IntPtr.Zero);
        var bounds = _window.Bounds.ToString();
        var frameSize = _window.FrameSize?.ToString();
        var screenSource = screenInfoAvailable ? screenInfo.Source : null;
        var primaryWorkingArea = screenInfoAvailable ? screenInfo.WorkingArea.ToString() : null;
        var primaryBounds = screenInfoAvailable ? screenInfo.Bounds.ToString() : null;
        double? primaryScaling = screenInfoAvailable ? screenInfo.Scaling : null;

        return new TrayWindowDiagnosticsSnapshot(
            isVisible,
            position,
            requestedPosition,
            platformHandleText,
            bounds,
            frameSize,
            screenSource,
            primaryWorkingArea,
            primaryBounds,
            primaryScaling);
    }

    public void Show()
    {
        _window.Show();
    }

    public void Hide()
    {
        _window.Hide();
    }

    public void Activate()
    {
        _window.Activate();
    }

    private static string? FormatPlatformHandle(IntPtr handle)
    {
        // Zero is treated as no handle and yields null. Any other value is written as lower-case
        // hex, for example 4660 becomes 0x1234.
        return handle == IntPtr.Zero ? null : $"0x{handle.ToInt64():x}";
    }
}

/// <summary>
/// The delay runs through Task.Delay, and Post queues the action onto Avalonia's UI thread, so the
/// remap body runs on the UI thread.
/// </summary>
internal sealed class AvaloniaTrayWindowPlacementScheduler : ITrayWindowPlacementScheduler
{
    private AvaloniaTrayWindowPlacementScheduler()
    {
    }

    public static AvaloniaTrayWindowPlacementScheduler Instance { get; } = new();

    public Task DelayAsync(TimeSpan delay) => Task.Delay(delay);

    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}

internal sealed class WindowsTrayWindowPlacementStrategy : ITrayWindowPlacementStrategy
{
    private readonly IWindowPositionService _positionService;

    public WindowsTrayWindowPlacementStrategy(IWindowPositionService positionService)
    {
        _positionService = positionService;
    }

    public TrayWindowPlacement DefaultPlacement => TrayWindowPlacement.BottomRight;

    /// <summary>
    /// This strategy never schedules delayed work, so there is nothing to cancel.
    /// </summary>
    public void CancelPendingPlacement()
    {
    }

    public void Show(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        Show(new AvaloniaTrayWindowHandle(window, _positionService), placement, edgeOffsetDip);
    }

    /// <summary>
    /// Shows the window before positioning it, the reverse of the generic order. The position
    /// returned by ApplyPosition is ignored.
    /// </summary>
    internal static void Show(ITrayWindowHandle window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        window.ApplyPosition(placement, edgeOffsetDip);
    }

    public void ApplyVisiblePlacement(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        new AvaloniaTrayWindowHandle(window, _positionService)
            .ApplyPosition(placement, edgeOffsetDip);
    }
}

internal sealed class GenericTrayWindowPlacementStrategy : ITrayWindowPlacementStrategy
{
    private readonly IWindowPositionService _positionService;

    public GenericTrayWindowPlacementStrategy(IWindowPositionService positionService)
    {
        _positionService = positionService;
    }

    public TrayWindowPlacement DefaultPlacement => TrayWindowPlacement.BottomRight;

    public void CancelPendingPlacement()
    {
    }

    public void Show(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        Show(new AvaloniaTrayWindowHandle(window, _positionService), placement, edgeOffsetDip);
    }

    /// <summary>
    /// Positions before showing, so a hidden window is given its target position before it appears.
    /// </summary>
    internal static void Show(ITrayWindowHandle window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        window.ApplyPosition(placement, edgeOffsetDip);
        if (!window.IsVisible)
        {
            window.Show();
        }
    }

    public void ApplyVisiblePlacement(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        new AvaloniaTrayWindowHandle(window, _positionService)
            .ApplyPosition(placement, edgeOffsetDip);
    }
}

/// <summary>
/// Behaviour depends on the profile. Generic shows and then positions; the other profiles position
/// before showing and add a native move; StrictRemap also re-places the window after RemapDelay.
/// </summary>
internal sealed class LinuxTrayWindowPlacementStrategy : ITrayWindowPlacementStrategy
{
    /// <summary>
    /// How long to wait before the delayed re-placement of a StrictRemap window.
    /// </summary>
    private static readonly TimeSpan RemapDelay = TimeSpan.FromMilliseconds(75);

    private readonly IWindowPositionService _positionService;
    private readonly LinuxDesktopEnvironment _environment;
    private readonly LinuxTrayWindowPlacementProfile _profile;
    private readonly ITrayWindowPlacementScheduler _scheduler;
    private readonly ITrayWindowPlacementDiagnostics _diagnostics;

    /// <summary>
    /// Generation counter shared by UI-thread calls and the delayed continuation. Every schedule or
    /// cancel increments it, and a queued remap acts only if its captured number still equals the
    /// current value.
    /// </summary>
    private int _remapRequestVersion;

    public LinuxTrayWindowPlacementStrategy(
        IWindowPositionService positionService,
        LinuxDesktopEnvironment environment,
        LinuxTrayWindowPlacementProfile profile,
        ITrayWindowPlacementDiagnostics diagnostics)
        : this(
            positionService,
            environment,
            profile,
            AvaloniaTrayWindowPlacementScheduler.Instance,
            diagnostics)
    {
    }

    /// <summary>
    /// Uses LinuxDesktopEnvironment.Unknown and the null diagnostics sink, so Log returns
    /// immediately for every stage.
    /// </summary>
    internal LinuxTrayWindowPlacementStrategy(
        IWindowPositionService positionService,
        LinuxTrayWindowPlacementProfile profile,
        ITrayWindowPlacementScheduler scheduler)
        : this(positionService, LinuxDesktopEnvironment.Unknown, profile, scheduler, NullTrayWindowPlacementDiagnostics.Instance)
    {
    }

    internal LinuxTrayWindowPlacementStrategy(
        IWindowPositionService positionService,
        LinuxDesktopEnvironment environment,
        LinuxTrayWindowPlacementProfile profile,
        ITrayWindowPlacementScheduler scheduler,
        ITrayWindowPlacementDiagnostics diagnostics)
    {
        _positionService = positionService;
        _environment = environment;
        _profile = profile;
        _scheduler = scheduler;
        _diagnostics = diagnostics;
    }

    public TrayWindowPlacement DefaultPlacement => TrayWindowPlacement.TopRight;

    /// <summary>
    /// Bumping the version makes any queued remap see a stale number, so it returns without
    /// touching the window.
    /// </summary>
    public void CancelPendingPlacement()
    {
        Interlocked.Increment(ref _remapRequestVersion);
    }

    public void Show(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        Show(new AvaloniaTrayWindowHandle(window, _positionService), placement, edgeOffsetDip);
    }

    internal void Show(ITrayWindowHandle window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        // Generic profile: show, then position through the service only. There is no native move
        // and no remap.
        if (_profile == LinuxTrayWindowPlacementProfile.Generic)
        {
            Log("generic-before-show", window, placement, edgeOffsetDip);
            if (!window.IsVisible)
            {
                window.Show();
            }

            window.ApplyPosition(placement, edgeOffsetDip);
            Log("generic-after-position", window, placement, edgeOffsetDip, window.Position);
            return;
        }

        Log("strict-before-position", window, placement, edgeOffsetDip);
        // Positions before showing and keeps the target, so the same coordinates can be sent again
        // as a native move once the window is shown.
        var targetPosition = ApplyStrictPosition(window, placement, edgeOffsetDip);
        Log("strict-after-position", window, placement, edgeOffsetDip, targetPosition);

        if (!window.IsVisible)
        {
            window.Show();
        }

        // The result is only logged. A failed move still continues to the remap step.
        var nativeMoveSucceeded = window.TryApplyNativePosition(targetPosition);
        Log("strict-native-move-after-show", window, placement, edgeOffsetDip, targetPosition, nativeMoveSucceeded);

        // Returns at once unless the profile is StrictRemap and the window is visible.
        ScheduleStrictRemap(window, placement, edgeOffsetDip);
    }

    public void ApplyVisiblePlacement(Window window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        ApplyVisiblePlacement(new AvaloniaTrayWindowHandle(window, _positionService), placement, edgeOffsetDip);
    }

    /// <summary>
    /// Same sequence as Show without the show step, for a window that is already on screen.
    /// </summary>
    internal void ApplyVisiblePlacement(ITrayWindowHandle window, TrayWindowPlacement placement, double edgeOffsetDip)
    {
        if (_profile == LinuxTrayWindowPlacementProfile.Generic)
        {
            window.ApplyPosition(placement, edgeOffsetDip);
            Log("generic-visible-apply", window, placement, edgeOffsetDip, window.Position);
            return;
        }

        Log("strict-visible-before-position", window, placement, edgeOffsetDip);
        var targetPosition = ApplyStrictPosition(window, placement, edgeOffsetDip);
        Log("strict-visible-after-position", window, placement, edgeOffsetDip, targetPosition);
        var nativeMoveSucceeded = window.TryApplyNativePosition(targetPosition);
        Log("strict-visible-native-move", window, placement, edgeOffsetDip, targetPosition, nativeMoveSucceeded);
        ScheduleStrictRemap(window, placement, edgeOffsetDip);
    }

    private static PixelPoint ApplyStrictPosition(
        ITrayWindowHandle window,
        TrayWindowPlacement placement,
        double edgeOffsetDip)
    {
        var targetPosition = window.ApplyPosition(placement, edgeOffsetDip);
        // When the service returns null, the current position becomes the target, so the native
        // move re-sends the window's present location.
        return targetPosition ?? window.Position;
    }

    private void ScheduleStrictRemap(
        ITrayWindowHandle window,
        TrayWindowPlacement placement,
        double edgeOffsetDip)
    {
        if (_profile != LinuxTrayWindowPlacementProfile.StrictRemap || !window.IsVisible)
        {
            return;
        }

        // Incrementing here also invalidates any earlier remap still waiting, so only the newest
        // request acts. For example, two calls within 75 ms get versions n+1 and n+2, and only n+2
        // moves the window.
        var requestVersion = Interlocked.Increment(ref _remapRequestVersion);
        // Fire-and-forget: the task is discarded, so this caller never observes its exceptions.
        _ = RemapVisibleWindowAsync(window, requestVersion, placement, edgeOffsetDip);
    }

    private async Task RemapVisibleWindowAsync(
        ITrayWindowHandle window,
        int remapRequestVersion,
        TrayWindowPlacement placement,
        double edgeOffsetDip)
    {
        // ConfigureAwait(false) lets the continuation resume on any thread; the window work is
        // sent back through Post.
        await _scheduler.DelayAsync(RemapDelay).ConfigureAwait(false);
        _scheduler.Post(() =>
        {
            // Checked inside the posted action after the delay. A cancel, a newer request or a
            // hidden window turns the action into a no-op.
            if (remapRequestVersion != Volatile.Read(ref _remapRequestVersion) || !window.IsVisible)
            {
                return;
            }

            var expectedPosition = ApplyStrictPosition(window, placement, edgeOffsetDip);
            Log("strict-delayed-after-position", window, placement, edgeOffsetDip, expectedPosition);
            // If the native move succeeds, the window is activated and the fallback is skipped.
            if (window.TryApplyNativePosition(expectedPosition))
            {
                Log("strict-delayed-native-move", window, placement, edgeOffsetDip, expectedPosition, nativeMoveSucceeded: true);
                window.Activate();
                return;
            }

            Log("strict-delayed-native-move", window, placement, edgeOffsetDip, expectedPosition, nativeMoveSucceeded: false);

            // Fallback: hide, recompute the position while hidden, show again, then retry the
            // native move. The window is activated whether or not this second move succeeds.
            window.Hide();
            expectedPosition = ApplyStrictPosition(window, placement, edgeOffsetDip);
            window.Show();
            var fallbackMoveSucceeded = window.TryApplyNativePosition(expectedPosition);
            Log("strict-fallback-hide-show", window, placement, edgeOffsetDip, expectedPosition, fallbackMoveSucceeded);
            window.Activate();
        });
    }

    private void Log(
        string stage,
        ITrayWindowHandle window,
        TrayWindowPlacement placement,
        double edgeOffsetDip,
        PixelPoint? requestedPosition = null,
        bool? nativeMoveSucceeded = null)
    {
        // When diagnostics are off, snapshot capture is skipped entirely, so the null sink costs
        // only this check.
        if (!_diagnostics.IsEnabled)
        {
            return;
        }

        // The snapshot is taken at log time, so its position reflects the window after the step
        // just performed.
        var windowSnapshot = window.CaptureDiagnosticsSnapshot(placement, edgeOffsetDip, requestedPosition);
        _diagnostics.Log(new TrayWindowPlacementDiagnosticEvent(
            stage,
            _environment,
            _profile,
            placement,
            edgeOffsetDip,
            windowSnapshot,
            nativeMoveSucceeded));
    }
}
