/*
 * Shows a QR code view from a request and hides it again by public URL.
 */
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.Interfaces.AppLinks;

public interface IQrCodeViewService
{
    void Show(QrCodeRequest request);
    void Hide(string publicUrl);
}
