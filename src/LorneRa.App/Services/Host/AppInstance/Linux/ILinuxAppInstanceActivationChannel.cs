/*
 * Linux activation channel: the primary prepares an endpoint and listens, invoking the callback on
 * activation, while other instances notify it. DeleteEndpoint removes the endpoint.
 */
namespace LorneRa.App.Services.Host.AppInstance.Linux;

internal interface ILinuxAppInstanceActivationChannel : IDisposable
{
    void PreparePrimaryEndpoint();

    Task ListenAsync(
        Action activationRequested,
        CancellationToken cancellationToken);

    Task NotifyAsync(CancellationToken cancellationToken = default);

    void DeleteEndpoint();
}
