/*
 * Moves a native window on Linux by asking the X11 window manager to move it, rather than setting
 * the position directly. TryMove opens its own display connection and builds an EWMH
 * _NET_MOVERESIZE_WINDOW client message carrying the new x and y. It sends that message to the
 * root window and flushes, and after a successful open the finally block closes the connection on
 * every path. Each failure, including a missing libX11 or a missing entry point, returns false
 * instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Avalonia;

namespace LorneRa.App.Services.Tray;

[SuppressMessage(
    "Interoperability",
    "CA1401:P/Invokes should not be visible",
    Justification = "Tray X11 requests are restricted to this internal Linux adapter.")]
internal sealed class X11TrayWindowNativePositioner : ITrayWindowNativePositioner
{
    private const int ClientMessage = 33;
    private const int StaticGravity = 10;
    private const int MoveResizeX = 1 << 8;
    private const int MoveResizeY = 1 << 9;
    private const int SourceApplication = 1 << 12;
    private const long SubstructureNotifyMask = 1L << 19;
    private const long SubstructureRedirectMask = 1L << 20;

    private X11TrayWindowNativePositioner()
    {
    }

    /// <summary>
    /// A stateless singleton: the private constructor keeps every caller on this one instance.
    /// </summary>
    public static X11TrayWindowNativePositioner Instance { get; } = new();

    public bool TryMove(IntPtr platformHandle, PixelPoint position)
    {
        // Non-Linux systems and a zero handle are turned away before any native function is
        // called.
        if (!OperatingSystem.IsLinux() || platformHandle == IntPtr.Zero)
            return false;

        try
        {
            // Passing a zero pointer makes XOpenDisplay use the display named by the DISPLAY
            // environment variable, and a zero result means no connection was made.
            var display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero)
                return false;

            try
            {
                if (!TrySendWindowManagerMoveRequest(display, platformHandle, position))
                    return false;

                // Xlib buffers requests, so the flush sends the queued message out now.
                XFlush(display);
                return true;
            }
            finally
            {
                XCloseDisplay(display);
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

    private static bool TrySendWindowManagerMoveRequest(
        IntPtr display,
        IntPtr window,
        PixelPoint position)
    {
        var root = XDefaultRootWindow(display);
        if (root == IntPtr.Zero)
            return false;

        // Because onlyIfExists is set, the atom is never created here, and a zero result means it
        // does not exist on the server, so the move is given up.
        var messageType = XInternAtom(display, "_NET_MOVERESIZE_WINDOW", 1);
        if (messageType == IntPtr.Zero)
            return false;

        // Under EWMH, the first data word holds the gravity in its low byte, flags saying that
        // only x and y are supplied, and a source indication marking a normal application. Static
        // gravity makes the coordinates refer to the client window rather than its frame.
        var message = new XClientMessageEvent
        {
            Type = ClientMessage,
            SendEvent = 1,
            Display = display,
            Window = window,
            MessageType = messageType,
            Format = 32,
            Data0 = new IntPtr(
                StaticGravity
                | MoveResizeX
                | MoveResizeY
                | SourceApplication)
        };
        message.Data1 = new IntPtr(position.X);
        message.Data2 = new IntPtr(position.Y);
        // The width and height words stay zero, and the window manager skips them because their
        // flag bits are not set.
        message.Data3 = IntPtr.Zero;
        message.Data4 = IntPtr.Zero;

        // EWMH asks for the message to go to the root window with both substructure masks, so the
        // window manager that selects redirection there receives it. XSendEvent returns zero only
        // when the event could not be converted for sending.
        const long mask = SubstructureNotifyMask | SubstructureRedirectMask;
        return XSendEvent(
            display,
            root,
            0,
            new IntPtr(mask),
            ref message) != 0;
    }

    [DllImport("libX11.so.6", CharSet = CharSet.Ansi, SetLastError = false)]
    private static extern IntPtr XOpenDisplay(IntPtr displayName);

    [DllImport("libX11.so.6", CharSet = CharSet.Ansi, SetLastError = false)]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport(
        "libX11.so.6",
        CharSet = CharSet.Ansi,
        SetLastError = false)]
    private static extern IntPtr XInternAtom(
        IntPtr display,
        [MarshalAs(UnmanagedType.LPStr)] string atomName,
        int onlyIfExists);

    [DllImport("libX11.so.6", SetLastError = false)]
    private static extern int XSendEvent(
        IntPtr display,
        IntPtr window,
        int propagate,
        IntPtr eventMask,
        ref XClientMessageEvent eventSend);

    [DllImport("libX11.so.6", SetLastError = false)]
    private static extern int XFlush(IntPtr display);

    [DllImport("libX11.so.6", SetLastError = false)]
    private static extern int XCloseDisplay(IntPtr display);

    /// <summary>
    /// Managed mirror of the Xlib client message event, with the five long-sized data words laid
    /// out as separate fields. Serial is left at zero.
    /// </summary>
    private struct XClientMessageEvent
    {
        public int Type;
        public nint Serial;
        public int SendEvent;
        public nint Display;
        public nint Window;
        public nint MessageType;
        public int Format;
        public nint Data0;
        public nint Data1;
        public nint Data2;
        public nint Data3;
        public nint Data4;
    }
}
