/*
 * Opens a folder path, with optional cancellation.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IFolderLauncher
{
    Task OpenFolderAsync(string path, CancellationToken cancellationToken = default);
}
