/*
 * Asks whether to shut down, given the number of live apps, and returns the answer as a bool.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IShutdownConfirmationService
{
    Task<bool> ConfirmShutdownAsync(int liveAppCount);
}
