namespace LorneRa.Core.Interfaces.Storage;

public interface IAppDataPathProvider
{
    /// <summary>
    /// The one folder that holds the app's own data (tokens, credentials, history, cloudflared).
    /// </summary>
    string GetAppDataDirectory();
}
