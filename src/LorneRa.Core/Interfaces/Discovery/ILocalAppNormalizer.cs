/*
 * Turns one list of local apps into another list in a single call.
 */
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface ILocalAppNormalizer
{
    IReadOnlyList<LocalApp> Normalize(IReadOnlyList<LocalApp> apps);
}
