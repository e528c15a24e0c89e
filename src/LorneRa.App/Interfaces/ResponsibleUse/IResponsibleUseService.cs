/*
 * Checks whether responsible use acceptance is still required, and records acceptance.
 */
namespace LorneRa.App.Interfaces.ResponsibleUse;

public interface IResponsibleUseService
{
    Task<bool> IsAcceptanceRequiredAsync(
        CancellationToken cancellationToken = default);

    Task AcceptAsync(
        CancellationToken cancellationToken = default);
}
