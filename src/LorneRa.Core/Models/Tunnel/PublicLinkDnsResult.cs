namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// The outcome of resolving a public link's host with one resolver. NotChecked means that resolver
/// was not asked.
/// </summary>
public sealed record PublicLinkDnsResult
{
    public static PublicLinkDnsResult NotChecked { get; } = new();

    public string ResolverName { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public IReadOnlyList<string> Addresses { get; init; } = [];

    public string? Error { get; init; }
}
