/*
 * Keeps publish session settings per stable key, with get, save and clear operations.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IAppPublishSessionSettingsStore
{
    AppPublishSessionSettings Get(string stableKey);
    void Save(string stableKey, AppPublishSessionSettings settings);
    void Clear(string stableKey);
}
