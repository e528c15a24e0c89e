using LorneRa.Core.Interfaces.Storage;

namespace LorneRa.Core.Infrastructure.Storage;

/// <summary>
/// ApplicationData/LorneRa: the same root that TunnelBinaryManager keeps its bin folder under.
/// </summary>
public sealed class AppDataPathProvider : IAppDataPathProvider
{
    public string GetAppDataDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorneRa");
}
