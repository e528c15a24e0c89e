using LorneRa.Core.Interfaces.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// For platforms without a service manager query: no process counts as a service.
/// </summary>
public sealed class NoOpServiceProcessDetector : IServiceProcessDetector
{
    public bool IsServiceProcess(int processId) => false;
}
