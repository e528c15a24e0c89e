/*
 * Drives a panel that shows a QR code for a public URL. Show copies the request fields, passes the
 * service's PNG bytes through the image factory, and reveals the panel. Close resets every field
 * and drops the image. Hide closes the panel only when the given URL matches the shown one,
 * ignoring case.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.AppLinks;
using LorneRa.App.Models.AppLinks;
using Avalonia.Media;

namespace LorneRa.App.ViewModels;

public partial class QrCodeViewModel : ViewModelBase
{
    private readonly IQrCodeImageService _qrCodeImageService;
    /// <summary>
    /// Turns PNG bytes into a displayable image. It defaults to CreateImage when the constructor
    /// gets no factory, so callers can supply their own conversion.
    /// </summary>
    private readonly Func<byte[], IImage?> _imageFactory;
    private IImage? _qrImage;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PortText))]
    private int _port;

    [ObservableProperty]
    private string _publicUrl = string.Empty;

    [ObservableProperty]
    private string _appName = string.Empty;

    public QrCodeViewModel(IQrCodeImageService qrCodeImageService, Func<byte[], IImage?>? imageFactory = null)
    {
        ArgumentNullException.ThrowIfNull(qrCodeImageService);
        _qrCodeImageService = qrCodeImageService;
        _imageFactory = imageFactory ?? CreateImage;
        CloseCommand = new RelayCommand(Close);
    }

    public IRelayCommand CloseCommand { get; }

    public IImage? QrImage
    {
        get => _qrImage;
        private set
        {
            // The replaced bitmap is released at once rather than left to finalization.
            var previous = _qrImage;
            if (SetProperty(ref _qrImage, value))
            {
                (previous as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Port 8080 gives "Port 8080", while 0 or a negative port gives just "Port". A change to Port
    /// also raises notification for PortText.
    /// </summary>
    public string PortText => Port > 0 ? $"Port {Port}" : "Port";

    public void Show(QrCodeRequest request)
    {
        PublicUrl = request.PublicUrl;
        AppName = request.AppName ?? string.Empty;
        Port = request.Port;
        QrImage = _imageFactory(_qrCodeImageService.CreatePng(request.PublicUrl));
        IsVisible = true;
    }

    public void Hide(string publicUrl)
    {
        if (!string.Equals(PublicUrl, publicUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Close();
    }

    public void Close()
    {
        IsVisible = false;
        PublicUrl = string.Empty;
        AppName = string.Empty;
        Port = 0;
        // Assigning null goes through the QrImage setter, which disposes the previous bitmap.
        QrImage = null;
    }

    private static Bitmap? CreateImage(byte[] pngBytes)
    {
        // An empty byte array yields null, so no bitmap is decoded and QrImage holds no image.
        if (pngBytes.Length == 0)
        {
            return null;
        }

        using var stream = new MemoryStream(pngBytes);
        return new Bitmap(stream);
    }
}
