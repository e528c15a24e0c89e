using LorneRa.App.Interfaces.AppLinks;
using QRCoder;

namespace LorneRa.App.Services.AppLinks;

/// <summary>
/// Encodes the link with QRCoder at error correction level Q (about 25% of the code may be
/// damaged) and draws it as a black-on-white PNG.
/// </summary>
public sealed class QrCodeImageService : IQrCodeImageService
{
    private const int PixelsPerModule = 10;

    public byte[] CreatePng(string publicUrl)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(publicUrl, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        return code.GetGraphic(PixelsPerModule);
    }
}
