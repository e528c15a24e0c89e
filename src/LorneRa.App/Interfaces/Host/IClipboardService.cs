/*
 * Asynchronous clipboard access for copying and reading text.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IClipboardService
{
    Task CopyAsync(string text);
    Task<string> GetTextAsync();
}
