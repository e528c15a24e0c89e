/*
 * Watches a public link's health between Start and Stop, and is disposable.
 */
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.Core.Interfaces.Tunnel;

public interface IPublicLinkHealthMonitor : IDisposable
{
    void Start(PublicLinkHealthMonitorRequest request);
    void Stop();
}
