/*
 * Two steps of a custom URL wizard: one collects an API token and one shows the published address
 * with its footer actions hidden. The token step holds the token text, a status message with
 * in-progress, success and error flags, and a busy flag. Each setter raises change notices for the
 * derived properties that depend on it, so bindings update. Pasting reads the clipboard through
 * the injected service, trims the text, and asks for focus and select-all by bumping counters. The
 * busy flag blocks both continuing and pasting.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed partial class CustomUrlTokenStepViewModel : CustomUrlStepViewModel
{
    private readonly IClipboardService _clipboardService;

    public CustomUrlTokenStepViewModel(IClipboardService clipboardService)
        : base("Cloudflare API Token", "Enter a token that can manage Cloudflare Tunnel and DNS records.", "Continue")
    {
        _clipboardService = clipboardService;
        // The can-execute predicate reads CanPasteToken, so OnIsBusyChanged must call
        // NotifyCanExecuteChanged or the command's enabled state goes stale.
        PasteTokenCommand = new AsyncRelayCommand(PasteTokenAsync, () => CanPasteToken);
    }

    public IAsyncRelayCommand PasteTokenCommand { get; }

    public override bool ShowHeaderDescription => false;

    [ObservableProperty]
    private string _apiToken = string.Empty;

    [ObservableProperty]
    private string? _tokenStatusMessage;

    [ObservableProperty]
    private bool _isTokenValidationInProgress;

    [ObservableProperty]
    private bool _isTokenStatusSuccess;

    [ObservableProperty]
    private bool _isTokenStatusError;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Counters rather than bools: each increment raises a change notice even for a repeated
    /// request, which setting a bool to true again would not. The number itself carries no meaning.
    /// </summary>
    [ObservableProperty]
    private int _tokenFocusRequest;

    [ObservableProperty]
    private int _tokenSelectAllRequest;

    public override bool CanContinue => !IsBusy && !string.IsNullOrWhiteSpace(ApiToken);

    public bool CanPasteToken => !IsBusy;

    public bool HasTokenStatus => !string.IsNullOrWhiteSpace(TokenStatusMessage);

    /// <summary>
    /// Hidden while validation is in progress, even if a success flag from an earlier check is
    /// still set.
    /// </summary>
    public bool ShowTokenSuccessDot => IsTokenStatusSuccess && !IsTokenValidationInProgress;

    public bool ShowTokenErrorDot => IsTokenStatusError && !IsTokenValidationInProgress;

    public void SetTokenStatus(string? message, bool inProgress, bool success, bool error)
    {
        TokenStatusMessage = message;
        IsTokenValidationInProgress = inProgress;
        IsTokenStatusSuccess = success;
        IsTokenStatusError = error;
    }

    public void RequestTokenFocus()
    {
        TokenFocusRequest++;
    }

    public void RequestTokenSelectAll()
    {
        TokenSelectAllRequest++;
    }

    private async Task PasteTokenAsync()
    {
        // Repeats the command's predicate so that a direct call while busy does nothing.
        if (!CanPasteToken)
        {
            return;
        }

        try
        {
            var clipboardText = await _clipboardService.GetTextAsync();
            // An empty or whitespace clipboard leaves the token and status unchanged and only
            // refocuses the field.
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                RequestTokenFocus();
                return;
            }

            ApiToken = clipboardText.Trim();
            // Clears any earlier status because the pasted token has not been checked yet.
            SetTokenStatus(null, false, false, false);
            RequestTokenFocus();
            RequestTokenSelectAll();
        }
        catch
        {
            // Any failure while reading the clipboard becomes an error status, and the token keeps
            // its old value.
            SetTokenStatus("Could not read the clipboard.", false, false, true);
            RequestTokenFocus();
        }
    }

    partial void OnApiTokenChanged(string value)
    {
        NotifyCanContinueChanged();

        // An error clears as soon as non-blank text is entered, but not while busy. For example,
        // with an error shown, typing "a" sets the message to null and all three flags to false.
        if (!IsBusy && IsTokenStatusError && !string.IsNullOrWhiteSpace(value))
        {
            SetTokenStatus(null, false, false, false);
        }
    }

    partial void OnTokenStatusMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasTokenStatus));
    }

    partial void OnIsTokenValidationInProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTokenSuccessDot));
        OnPropertyChanged(nameof(ShowTokenErrorDot));
    }

    partial void OnIsTokenStatusSuccessChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTokenSuccessDot));
    }

    partial void OnIsTokenStatusErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTokenErrorDot));
    }

    partial void OnIsBusyChanged(bool value)
    {
        // CanContinue and CanPasteToken are computed from IsBusy, so they need these manual
        // notices.
        NotifyCanContinueChanged();
        OnPropertyChanged(nameof(CanPasteToken));
        PasteTokenCommand.NotifyCanExecuteChanged();
    }
}

public sealed class CustomUrlSuccessStepViewModel : CustomUrlStepViewModel
{
    public CustomUrlSuccessStepViewModel(string publishedUrl)
        : base("Your app is public now", "The tunnel is active and ready to share.", "Continue")
    {
        PublishedUrl = publishedUrl;
    }

    public string PublishedUrl { get; }

    public override bool ShowFooterActions => false;
}
