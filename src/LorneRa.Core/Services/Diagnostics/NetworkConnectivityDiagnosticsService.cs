using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.Core.Services.Diagnostics;

/// <summary>
/// Fatal when the connectivity target does not answer, since no link can be published then. The
/// two resolvers are asked only after a failure, to tell the user which part is broken.
/// </summary>
public sealed class NetworkConnectivityDiagnosticsService : INetworkConnectivityDiagnosticsService
{
    private readonly INetworkConnectivityProbe _probe;
    private readonly IDnsResolver _systemDns;
    private readonly IComparisonDnsResolver _comparisonDns;

    public NetworkConnectivityDiagnosticsService(
        INetworkConnectivityProbe probe,
        IDnsResolver systemDns,
        IComparisonDnsResolver comparisonDns)
    {
        _probe = probe;
        _systemDns = systemDns;
        _comparisonDns = comparisonDns;
    }

    public async Task<StartupDiagnosticsResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var probe = await _probe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (probe.Succeeded)
        {
            return StartupDiagnosticsResult.Healthy;
        }

        var host = _probe.Target.IdnHost;
        var systemTask = _systemDns.ResolveAsync(host, cancellationToken);
        var comparisonTask = _comparisonDns.ResolveAsync(host, cancellationToken);
        var system = await systemTask.ConfigureAwait(false);
        var comparison = await comparisonTask.ConfigureAwait(false);
        var details = string.Join(Environment.NewLine, probe, system, comparison);

        if (!system.Succeeded && comparison.Succeeded)
        {
            return StartupDiagnosticsResult.Fatal(
                StartupDiagnosticsIssue.SystemDnsFailed,
                "DNS isn't working",
                $"This computer can't look up {host}, but Cloudflare's DNS can.",
                "Check your DNS settings, VPN or network filter, then try again.",
                details);
        }

        if (!system.Succeeded)
        {
            return StartupDiagnosticsResult.Fatal(
                StartupDiagnosticsIssue.NoInternet,
                "You're offline",
                "LorneRa needs an internet connection to share your apps.",
                "Check your Wi-Fi or network cable, then try again.",
                details);
        }

        return StartupDiagnosticsResult.Fatal(
            StartupDiagnosticsIssue.ConnectivityTargetUnreachable,
            "Can't reach Cloudflare",
            "Your network is up, but Cloudflare didn't answer.",
            "A firewall, VPN or proxy may be blocking it. Check them, then try again.",
            details);
    }
}
