using System.Diagnostics;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Tunnel;
using Microsoft.Extensions.Logging;

namespace LorneRa.Core.Services.Tunnel;

/// <summary>
/// Waits until the system resolver finds a new link's host name, and logs how long that took. A
/// fresh quick link often takes a few seconds to appear in DNS; the result is only diagnostic.
/// </summary>
public sealed class DnsPublicUrlReadinessProbe : IPublicUrlReadinessProbe
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(2);

    private readonly IDnsResolver _dnsResolver;
    private readonly ILogger<DnsPublicUrlReadinessProbe> _logger;

    public DnsPublicUrlReadinessProbe(
        IDnsResolver dnsResolver,
        ILogger<DnsPublicUrlReadinessProbe> logger)
    {
        _dnsResolver = dnsResolver;
        _logger = logger;
    }

    /// <summary>
    /// Throws TimeoutException when the name still does not resolve after MaxWait.
    /// </summary>
    public async Task WaitUntilReadyAsync(
        string publicUrl,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException("The public URL must be absolute.", nameof(publicUrl));
        }

        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            var lookup = await _dnsResolver.ResolveAsync(uri.IdnHost, cancellationToken)
                .ConfigureAwait(false);
            if (lookup.Succeeded)
            {
                _logger.LogInformation(
                    "Public link resolves in system DNS after {ElapsedSeconds:0.0} s",
                    stopwatch.Elapsed.TotalSeconds);
                return;
            }

            if (stopwatch.Elapsed >= MaxWait)
            {
                _logger.LogInformation(
                    "Public link does not resolve in system DNS after {ElapsedSeconds:0} s: {Error}",
                    stopwatch.Elapsed.TotalSeconds,
                    lookup.Error);
                throw new TimeoutException("The public link's host name did not resolve in time.");
            }

            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
