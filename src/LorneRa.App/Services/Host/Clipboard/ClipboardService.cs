using Avalonia.Input.Platform;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Views;

namespace LorneRa.App.Services.Host.Clipboard;

/// <summary>
/// Uses the clipboard of the tray window, the one top-level the app has. Call it on the UI thread.
/// </summary>
public sealed class ClipboardService : IClipboardService
{
    private readonly MainWindow _window;

    public ClipboardService(MainWindow window)
    {
        _window = window;
    }

    public Task CopyAsync(string text)
    {
        return GetClipboard().SetTextAsync(text);
    }

    /// <summary>
    /// A clipboard without text reads as an empty string.
    /// </summary>
    public async Task<string> GetTextAsync()
    {
        return await GetClipboard().TryGetTextAsync() ?? string.Empty;
    }

    private IClipboard GetClipboard()
    {
        return _window.Clipboard
            ?? throw new InvalidOperationException("The clipboard is not available.");
    }
}
