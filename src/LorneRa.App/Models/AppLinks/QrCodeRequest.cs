/*
 * Values for a QR code request; PublicUrl defaults to empty, while AppName stays null unless set.
 */
namespace LorneRa.App.Models.AppLinks;

public sealed class QrCodeRequest
{
    public string PublicUrl { get; init; } = string.Empty;
    public int Port { get; init; }
    public string AppName { get; init; }
}
