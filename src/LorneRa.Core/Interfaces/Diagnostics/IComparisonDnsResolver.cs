namespace LorneRa.Core.Interfaces.Diagnostics;

/// <summary>
/// A resolver outside the system's own DNS, asked to tell a broken local DNS from a name that
/// does not exist.
/// </summary>
public interface IComparisonDnsResolver : IDnsResolver
{
}
