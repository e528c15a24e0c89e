using System.Net;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Drops listeners that are never a user's app: this process (its local proxy ports), cloudflared
/// (its metrics listener), and sockets bound to one non-loopback address, which the loopback
/// probes cannot reach. Also names the owner's kind from its process name.
/// </summary>
public sealed class DiscoveryNoisePolicy : IDiscoveryNoisePolicy
{
    private static readonly string[] DeveloperProcessNames =
    [
        "node", "nodejs", "deno", "bun", "dotnet", "iisexpress", "python", "python3", "py", "uvicorn",
        "gunicorn", "flask", "ruby", "puma", "rails", "java", "php", "go", "hugo", "jekyll"
    ];

    private static readonly string[] InfrastructureProcessNames =
    [
        "nginx", "httpd", "apache2", "caddy", "traefik", "haproxy", "envoy", "docker-proxy", "dockerd",
        "com.docker.backend", "containerd", "sshd", "cupsd", "svchost", "lsass", "wininit", "services",
        "system", "spoolsv", "postgres", "mysqld", "mongod", "redis-server"
    ];

    private readonly int _ownProcessId;

    public DiscoveryNoisePolicy()
        : this(Environment.ProcessId)
    {
    }

    internal DiscoveryNoisePolicy(int ownProcessId)
    {
        _ownProcessId = ownProcessId;
    }

    public bool IsNoise(PortInfo port)
    {
        var process = (port as ListeningPortInfo)?.Process;
        if (process?.ProcessId == _ownProcessId
            || string.Equals(GetBaseName(process), "cloudflared", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !IPAddress.IsLoopback(port.Address)
               && !port.Address.Equals(IPAddress.Any)
               && !port.Address.Equals(IPAddress.IPv6Any);
    }

    public DiscoveryProcessClassification Classify(ProcessMetadata? process)
    {
        var name = GetBaseName(process);
        if (name is null)
        {
            return DiscoveryProcessClassification.UnknownProcess;
        }

        // Versioned interpreters such as python3.12 count as their family.
        if (DeveloperProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || name.StartsWith("python", StringComparison.OrdinalIgnoreCase))
        {
            return DiscoveryProcessClassification.KnownDeveloperProcess;
        }

        return InfrastructureProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? DiscoveryProcessClassification.KnownInfrastructureProcess
            : DiscoveryProcessClassification.UnknownProcess;
    }

    private static string? GetBaseName(ProcessMetadata? process)
    {
        var name = process?.ProcessName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
