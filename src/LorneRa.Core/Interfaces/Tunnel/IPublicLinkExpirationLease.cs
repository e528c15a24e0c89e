/*
 * Handle for a scheduled link expiry that exposes its expiry time and a task for the expiry; it is
 * disposable.
 */
namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkExpirationLease : IDisposable
{
    DateTimeOffset ExpiresAtUtc { get; }
    Task Expired { get; }
}
