/*
 * Reads the default X11 screen's size and the window manager's work area through libX11 P/Invoke,
 * and returns an X11ScreenInfo tagged with which source supplied it. TryRead opens a display
 * connection, takes the bounds from the default screen, and then tries _NET_WORKAREA for the
 * current desktop, clamped into those bounds. When that fails it uses the whole display as the
 * working area. The connection is closed in a finally, and a missing libX11 or entry point yields
 * false instead of an exception. Each property read copies format-32 items into a long[] and frees
 * the buffer Xlib allocated.
 */
using System.Runtime.InteropServices;
using Avalonia;

namespace LorneRa.App.Services.Tray;

internal sealed class X11ScreenInfoReader : IX11ScreenInfoReader
{
    /// <summary>
    /// Status value XGetWindowProperty returns when the call succeeds.
    /// </summary>
    private const int Success = 0;

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(nint displayName);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultScreen")]
    private static extern int XDefaultScreen(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XDisplayWidth")]
    private static extern int XDisplayWidth(nint display, int screenNumber);

    [DllImport("libX11.so.6", EntryPoint = "XDisplayHeight")]
    private static extern int XDisplayHeight(nint display, int screenNumber);

    [DllImport("libX11.so.6", EntryPoint = "XInternAtom")]
    private static extern nint XInternAtom(nint display, [MarshalAs(UnmanagedType.LPStr)] string atomName, int onlyIfExists);

    [DllImport("libX11.so.6", EntryPoint = "XGetWindowProperty")]
    private static extern int XGetWindowProperty(
        nint display,
        nint window,
        nint property,
        nint longOffset,
        nint longLength,
        int delete,
        nint reqType,
        out nint actualType,
        out int actualFormat,
        out nint itemCount,
        out nint bytesAfter,
        out nint propertyData);

    [DllImport("libX11.so.6", EntryPoint = "XFree")]
    private static extern int XFree(nint data);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);

    public bool TryRead(out X11ScreenInfo? screenInfo)
    {
        screenInfo = null;

        try
        {
            // A zero name makes Xlib use the DISPLAY environment variable; a zero result means no
            // connection.
            var display = XOpenDisplay(nint.Zero);

            if (display == nint.Zero)
            {
                return false;
            }

            try
            {
                var rootWindow = XDefaultRootWindow(display);
                var displayBounds = ReadDisplayBounds(display);

                if (TryReadWorkArea(display, rootWindow, displayBounds, out var workingArea))
                {
                    screenInfo = new X11ScreenInfo(
                        WorkingArea: workingArea,
                        Bounds: displayBounds,
                        Source: "x11-workarea");
                    return true;
                }

                // Fallback when no usable work area is published: the whole display counts as
                // working area.
                if (displayBounds.Width > 0 && displayBounds.Height > 0)
                {
                    screenInfo = new X11ScreenInfo(
                        WorkingArea: displayBounds,
                        Bounds: displayBounds,
                        Source: "x11-display");
                    return true;
                }

                return false;
            }
            finally
            {
                // Runs after every read, on every return path, because the display was opened
                // successfully.
                _ = XCloseDisplay(display);
            }
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static PixelRect ReadDisplayBounds(nint display)
    {
        var screenNumber = XDefaultScreen(display);
        var width = XDisplayWidth(display, screenNumber);
        var height = XDisplayHeight(display, screenNumber);

        // Negative sizes become 0; the origin is always 0,0 for the default screen.
        return new PixelRect(0, 0, Math.Max(0, width), Math.Max(0, height));
    }

    private static bool TryReadWorkArea(
        nint display,
        nint rootWindow,
        PixelRect displayBounds,
        out PixelRect workingArea)
    {
        workingArea = default;

        // With onlyIfExists set, a zero atom means no client has defined the property, so no work
        // area is published.
        var workAreaAtom = XInternAtom(display, "_NET_WORKAREA", onlyIfExists: 1);

        if (rootWindow == IntPtr.Zero || workAreaAtom == IntPtr.Zero)
        {
            return false;
        }

        // longLength is in 32-bit units, so up to 64 values are read: four per desktop, at most 16
        // desktops.
        if (!TryReadCardinalProperty(display, rootWindow, workAreaAtom, longLength: 64, out var values) ||
            values.Length < 4)
        {
            return false;
        }

        // Example: 8 values give 2 desktops; current desktop 1 gives valueIndex 4, reading values
        // 4 to 7 as x, y, width and height.
        var desktopCount = values.Length / 4;
        var desktop = TryReadCurrentDesktop(display, rootWindow, desktopCount, out var currentDesktop)
            ? currentDesktop
            : 0;
        // Clamped again so an index past the end of the array cannot occur when the array holds
        // fewer desktops.
        var valueIndex = Math.Clamp(desktop, 0, desktopCount - 1) * 4;
        var x = SafeToInt32(values[valueIndex + 0]);
        var y = SafeToInt32(values[valueIndex + 1]);
        var width = SafeToInt32(values[valueIndex + 2]);
        var height = SafeToInt32(values[valueIndex + 3]);

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        workingArea = ClampWorkArea(new PixelRect(x, y, width, height), displayBounds);
        // Clamping can leave an empty rectangle; returning false then lets TryRead fall back to
        // display bounds.
        return workingArea.Width > 0 && workingArea.Height > 0;
    }

    private static bool TryReadCurrentDesktop(nint display, nint rootWindow, int desktopCount, out int desktop)
    {
        desktop = 0;

        var currentDesktopAtom = XInternAtom(display, "_NET_CURRENT_DESKTOP", onlyIfExists: 1);

        if (currentDesktopAtom == IntPtr.Zero || !TryReadCardinalProperty(display, rootWindow, currentDesktopAtom, longLength: 1, out var values) ||
            values.Length == 0)
        {
            return false;
        }

        // Example: a reported desktop 5 with 2 desktops gives 1; a negative value gives 0.
        desktop = Math.Clamp(SafeToInt32(values[0]), 0, Math.Max(0, desktopCount - 1));
        return true;
    }

    private static bool TryReadCardinalProperty(
        nint display,
        nint window,
        nint property,
        int longLength,
        out long[] values)
    {
        values = [];

        var status = XGetWindowProperty(
            display,
            window,
            property,
            longOffset: IntPtr.Zero,
            longLength: new IntPtr(longLength),
            delete: 0,
            reqType: IntPtr.Zero,
            out _,
            out var actualFormat,
            out var itemCount,
            out _,
            out var propertyData);

        if (status != Success || propertyData == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // Xlib hands back format-32 items as C longs, which is why each item is read
            // IntPtr.Size bytes apart.
            if (actualFormat != 32)
            {
                return false;
            }

            var count = Math.Max(0, itemCount.ToInt32());
            values = new long[count];

            for (var index = 0; index < count; index++)
            {
                var itemPointer = IntPtr.Add(propertyData, index * IntPtr.Size);
                values[index] = Marshal.ReadIntPtr(itemPointer).ToInt64();
            }

            return values.Length > 0;
        }
        finally
        {
            // Freed whatever the format turned out to be, since Xlib allocated it on success.
            _ = XFree(propertyData);
        }
    }

    private static PixelRect ClampWorkArea(PixelRect workingArea, PixelRect displayBounds)
    {
        // Without valid bounds there is nothing to clamp against, so the rectangle is returned
        // unchanged.
        if (displayBounds.Width <= 0 || displayBounds.Height <= 0)
        {
            return workingArea;
        }

        // Example: a work area of x -10, y 30, 2000 by 1050 on a 1920 by 1080 display gives left
        // 0, top 30, right 1920 and bottom 1080, so 1920 by 1050.
        var left = Math.Clamp(workingArea.X, displayBounds.X, displayBounds.Right);
        var top = Math.Clamp(workingArea.Y, displayBounds.Y, displayBounds.Bottom);
        var right = Math.Clamp(workingArea.Right, left, displayBounds.Right);
        var bottom = Math.Clamp(workingArea.Bottom, top, displayBounds.Bottom);

        return new PixelRect(left, top, right - left, bottom - top);
    }

    private static int SafeToInt32(long value)
    {
        // Saturates instead of wrapping, so a huge 64-bit value cannot turn negative.
        if (value < int.MinValue)
        {
            return int.MinValue;
        }

        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }

        return (int)value;
    }
}
