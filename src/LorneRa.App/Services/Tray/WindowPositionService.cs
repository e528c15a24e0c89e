/*
 * Works out where a tray window should sit inside its screen's working area and moves it there.
 * Position gets the window's screen from the screen info provider, takes the window's size and
 * passes both to Calculate. Calculate turns the size and the edge offset from device-independent
 * units into physical pixels using the screen scaling. WindowPlacementCalculator then picks the
 * corner named by the placement and clamps the point so the window stays inside the working area.
 */
using Avalonia;
using Avalonia.Controls;
using LorneRa.App.Interfaces.Tray;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.Services.Tray;

/// <summary>
/// Avalonia flavor of the working-area placement contract. Screen lookup stays
/// behind <see cref="ITrayScreenInfoProvider"/> so placement decisions can be
/// covered without an Avalonia screen collection or native window handle.
/// </summary>
public sealed class WindowPositionService : IWindowPositionService
{
    private readonly ITrayScreenInfoProvider _screenInfoProvider;

    /// <summary>
    /// The public constructor uses the shared default provider, and the internal one lets another
    /// provider be passed in.
    /// </summary>
    public WindowPositionService()
        : this(CompositeTrayScreenInfoProvider.Default)
    {
    }

    internal WindowPositionService(ITrayScreenInfoProvider screenInfoProvider)
    {
        _screenInfoProvider = screenInfoProvider;
    }

    public PixelPoint? Position(
        Window window,
        TrayWindowPlacement placement,
        double edgeOffsetDip)
    {
        // When no screen info is found, the window is not moved and null tells the caller that
        // nothing was placed.
        if (!_screenInfoProvider.TryGetScreenInfo(window, out var screen))
            return null;

        // FrameSize may be null, and then the window's Width and Height are used in its place.
        var measuredSize = window.FrameSize ?? new Size(window.Width, window.Height);
        var point = Calculate(screen, measuredSize, placement, edgeOffsetDip);
        window.Position = point;
        return point;
    }

    internal static PixelPoint Calculate(
        TrayScreenInfo screen,
        Size frameSize,
        TrayWindowPlacement placement,
        double edgeOffsetDip)
    {
        var scaling = NormalizeScaling(screen.Scaling);
        // Ceiling keeps a fractional pixel from being cut off: a 300x200 frame at scaling 1.5
        // becomes 450x300, and an offset of 24 becomes 36.
        var width = (int)Math.Ceiling(frameSize.Width * scaling);
        var height = (int)Math.Ceiling(frameSize.Height * scaling);
        var edgeOffsetPixels = (int)Math.Round(NormalizeEdgeOffsetDip(edgeOffsetDip) * scaling);
        return WindowPlacementCalculator.Calculate(screen.WorkingArea, width, height, placement, edgeOffsetPixels);
    }

    private static double NormalizeScaling(double scaling)
    {
        // A NaN, infinite, zero or negative scaling falls back to 1, so sizes pass through
        // unscaled.
        return double.IsNaN(scaling) || double.IsInfinity(scaling) || scaling <= 0
            ? 1
            : scaling;
    }

    private static double NormalizeEdgeOffsetDip(double edgeOffsetDip)
    {
        // Non-finite offsets use 24, and finite ones are clamped to the range 0 through 96.
        if (double.IsNaN(edgeOffsetDip) || double.IsInfinity(edgeOffsetDip))
            return 24;

        return Math.Clamp(
            edgeOffsetDip,
            0,
            96);
    }
}

internal static class WindowPlacementCalculator
{
    public static PixelPoint Calculate(
        PixelRect workingArea,
        int width,
        int height,
        TrayWindowPlacement placement,
        int edgeOffsetPixels)
    {
        var edgeOffset = Math.Max(0, edgeOffsetPixels);
        var leftX = workingArea.X + edgeOffset;
        var rightX = workingArea.X + workingArea.Width - width - edgeOffset;
        var topY = workingArea.Y + edgeOffset;
        var bottomY = workingArea.Y + workingArea.Height - height - edgeOffset;

        // Right-hand placements line the window up against the far edge. For example, with a
        // 0,0,1920x1040 area, a 450x300 window and offset 36, BottomRight gives x=1920-450-36=1434
        // and y=1040-300-36=704.
        var x = placement is TrayWindowPlacement.TopRight or TrayWindowPlacement.BottomRight
            ? rightX
            : leftX;
        var y = placement is TrayWindowPlacement.BottomLeft or TrayWindowPlacement.BottomRight
            ? bottomY
            : topY;

        return new PixelPoint(
            ClampToWorkingArea(x, workingArea.X, workingArea.X + workingArea.Width - width),
            ClampToWorkingArea(y, workingArea.Y, workingArea.Y + workingArea.Height - height));
    }

    private static int ClampToWorkingArea(int value, int min, int max)
    {
        // When the window is larger than the area, max falls below min, so the window is pinned to
        // the left or top edge and Math.Clamp is never called with an inverted range.
        return max < min ? min : Math.Clamp(value, min, max);
    }
}
