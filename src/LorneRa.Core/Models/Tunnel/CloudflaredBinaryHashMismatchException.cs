namespace LorneRa.Core.Models.Tunnel;

/// <summary>
/// A downloaded cloudflared asset did not have the expected SHA-256 hash.
/// </summary>
public sealed class CloudflaredBinaryHashMismatchException : Exception
{
    public CloudflaredBinaryHashMismatchException(string assetName, string expectedSha256, string actualSha256)
        : base($"Downloaded {assetName} failed SHA-256 verification.")
    {
        AssetName = assetName;
        ExpectedSha256 = expectedSha256;
        ActualSha256 = actualSha256;
    }

    public string AssetName { get; }

    public string ExpectedSha256 { get; }

    public string ActualSha256 { get; }
}
