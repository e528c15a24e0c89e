/*
 * Desktop platforms known to browser handling.
 */
namespace LorneRa.App.Services.Host.Browser;

internal enum BrowserPlatform
{
    Windows,
    MacOS,
    Linux,
}
