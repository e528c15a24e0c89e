/*
 * Opens a URL asynchronously in a browser.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IBrowserService
{
    Task OpenAsync(string url);
}
