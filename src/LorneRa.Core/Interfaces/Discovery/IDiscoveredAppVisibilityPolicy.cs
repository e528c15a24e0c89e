/*
 * Decides whether one stored app, given its last probe and owner process, is shown.
 */
using LorneRa.Core.Models.Discovery;

namespace LorneRa.Core.Interfaces.Discovery;

public interface IDiscoveredAppVisibilityPolicy
{
    bool IsVisible(DiscoveredAppVisibilityContext context);
}
