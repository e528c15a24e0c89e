/*
 * Browsers a user can pick as the preferred one.
 */
namespace LorneRa.App.Models.Preferences;

public enum BrowserPreference
{
    Firefox,
    Chrome,
    Edge,
}
