using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Blocks listeners of system accounts and services and ports of remote-administration and
/// file-sharing protocols; a developer runtime of the signed-in user is Safe; anything else is
/// Unknown.
/// </summary>
public sealed class DefaultPortSafetyPolicy : IPortSafetyPolicy
{
    // SSH, RPC, NetBIOS, SMB, CUPS, RDP, WinRM.
    private static readonly HashSet<int> SystemPorts = [22, 135, 139, 445, 631, 3389, 5985, 5986];

    private readonly IDiscoveryNoisePolicy _noisePolicy;

    public DefaultPortSafetyPolicy(IDiscoveryNoisePolicy noisePolicy)
    {
        _noisePolicy = noisePolicy;
    }

    public PortSafetyAssessment Assess(PortInfo port, ProcessMetadata? process)
    {
        if (process?.IsSystemAccount == true)
        {
            return new PortSafetyAssessment(PortSafetyLevel.Blocked, "SystemAccount");
        }

        if (process?.IsServiceProcess == true)
        {
            return new PortSafetyAssessment(PortSafetyLevel.Blocked, "ServiceProcess");
        }

        if (SystemPorts.Contains(port.Port))
        {
            return new PortSafetyAssessment(PortSafetyLevel.Blocked, "SystemPort");
        }

        return process?.IsUserInteractiveProcess == true
               && _noisePolicy.Classify(process) == DiscoveryProcessClassification.KnownDeveloperProcess
            ? new PortSafetyAssessment(PortSafetyLevel.Safe, "UserDeveloperProcess")
            : new PortSafetyAssessment(PortSafetyLevel.Unknown, "NoStrongSignal");
    }
}
