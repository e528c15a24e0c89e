/*
 * Holds a provider ID, public URL and port; strings default empty, not null.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed class CustomUrlResult
{
    public string ProviderId { get; init; } = string.Empty;
    public string PublicUrl { get; init; } = string.Empty;
    public int Port { get; init; }
}
