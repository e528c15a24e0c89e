/*
 * Holds the state of a dismissible panel that shows one public URL. Show fills in the URL and
 * reveals the panel; Hide or the close command clears it again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.ViewModels;

public partial class PublicLinkInfoViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _publicUrl = string.Empty;

    public PublicLinkInfoViewModel()
    {
        CloseCommand = new RelayCommand(Close);
    }

    public IRelayCommand CloseCommand { get; }

    public void Show(PublicLinkInfoRequest request)
    {
        PublicUrl = request.PublicUrl;
        IsVisible = true;
    }

    public void Hide(string publicUrl)
    {
        // Requests for any URL other than the one shown, compared ignoring case, are ignored, so
        // hiding a stale link leaves a newer one on screen.
        if (!string.Equals(PublicUrl, publicUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Close();
    }

    private void Close()
    {
        IsVisible = false;
        PublicUrl = string.Empty;
    }
}
