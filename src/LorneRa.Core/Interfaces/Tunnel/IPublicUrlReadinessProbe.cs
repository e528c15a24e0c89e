/*
 * Waits until a public URL is ready; the token can end the wait early.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicUrlReadinessProbe
{
    Task WaitUntilReadyAsync(
        string publicUrl,
        CancellationToken cancellationToken = default);
}
