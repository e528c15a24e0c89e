/*
 * Describes a discovered app by name and port, with the URL used to share it.
 */
namespace LorneRa.Core.Models.Discovery;

public sealed class LocalApp
{
    private string _shareUrl = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int Port { get; set; }

    public string ShareUrl
    {
        get => string.IsNullOrWhiteSpace(_shareUrl)
            ? $"http://localhost:{Port}"
            : _shareUrl;
        set => _shareUrl = value;
    }

    public bool AllowInvalidOriginCertificate { get; set; }

    public string? Fingerprint { get; set; }
}
