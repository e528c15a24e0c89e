/*
 * Wraps one public URL, which is an empty string when left unset.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed class PublicLinkInfoRequest
{
    public string PublicUrl { get; init; } = string.Empty;
}
