using System.Text.RegularExpressions;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Services.Discovery;

/// <summary>
/// Gives every app a one-line name of at most 60 characters, "localhost:&lt;port&gt;" when it has
/// none, and orders the list by port.
/// </summary>
public sealed partial class LocalAppNormalizer : ILocalAppNormalizer
{
    private const int MaxNameLength = 60;

    public IReadOnlyList<LocalApp> Normalize(IReadOnlyList<LocalApp> apps)
    {
        foreach (var app in apps)
        {
            var name = Whitespace().Replace(app.Name ?? string.Empty, " ").Trim();
            if (name.Length > MaxNameLength)
            {
                name = name[..(MaxNameLength - 1)].TrimEnd() + "…";
            }

            app.Name = name.Length == 0 ? $"localhost:{app.Port}" : name;
        }

        return apps.OrderBy(app => app.Port).ToList();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
