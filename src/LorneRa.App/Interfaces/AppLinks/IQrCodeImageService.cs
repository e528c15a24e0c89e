/*
 * Turns a public URL into the bytes of a PNG QR code image.
 */
namespace LorneRa.App.Interfaces.AppLinks;

public interface IQrCodeImageService
{
    byte[] CreatePng(string publicUrl);
}
