using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Interfaces.Settings;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The settings sheet. Each opening reads the current state (browser, token, cloudflared); each
/// finished action shows its check mark in place of its button until the sheet opens again.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsActionsService _actions;
    private readonly IAppUserPreferenceService _preferences;
    private readonly WindowPositionViewModel _windowPosition;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFirefoxSelected))]
    [NotifyPropertyChangedFor(nameof(IsChromeSelected))]
    [NotifyPropertyChangedFor(nameof(IsEdgeSelected))]
    private BrowserPreference _selectedBrowser;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClearLogsButtonVisible))]
    private bool _isLogsCleared;

    [ObservableProperty]
    private bool _hasApiToken;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeleteApiTokenButtonVisible))]
    private bool _isApiTokenDeleted;

    [ObservableProperty]
    private bool _hasCloudflaredExecutable;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCloudflaredCommand))]
    private bool _canDeleteCloudflared;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotDeletingCloudflared))]
    private bool _isDeletingCloudflared;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeleteCloudflaredButtonVisible))]
    private bool _isCloudflaredDeleted;

    public SettingsViewModel(
        ISettingsActionsService actions,
        IAppUserPreferenceService preferences,
        WindowPositionViewModel windowPosition)
    {
        _actions = actions;
        _preferences = preferences;
        _windowPosition = windowPosition;
        CloseSettingsCommand = new RelayCommand(Hide);
        ChangeWindowPositionCommand = new RelayCommand(_windowPosition.Show);
        SelectFirefoxCommand = new AsyncRelayCommand(() => SelectBrowserAsync(BrowserPreference.Firefox));
        SelectChromeCommand = new AsyncRelayCommand(() => SelectBrowserAsync(BrowserPreference.Chrome));
        SelectEdgeCommand = new AsyncRelayCommand(() => SelectBrowserAsync(BrowserPreference.Edge));
        OpenSettingsFolderCommand = new AsyncRelayCommand(OpenSettingsFolderAsync);
        ClearLogsCommand = new AsyncRelayCommand(ClearLogsAsync);
        DeleteApiTokenCommand = new AsyncRelayCommand(DeleteApiTokenAsync);
        DeleteCloudflaredCommand = new AsyncRelayCommand(DeleteCloudflaredAsync, () => CanDeleteCloudflared);
    }

    public bool IsFirefoxSelected => SelectedBrowser == BrowserPreference.Firefox;

    public bool IsChromeSelected => SelectedBrowser == BrowserPreference.Chrome;

    public bool IsEdgeSelected => SelectedBrowser == BrowserPreference.Edge;

    public bool IsClearLogsButtonVisible => !IsLogsCleared;

    public bool IsDeleteApiTokenButtonVisible => !IsApiTokenDeleted;

    public bool IsDeleteCloudflaredButtonVisible => !IsCloudflaredDeleted;

    public bool IsNotDeletingCloudflared => !IsDeletingCloudflared;

    public IRelayCommand CloseSettingsCommand { get; }

    public IRelayCommand ChangeWindowPositionCommand { get; }

    public IAsyncRelayCommand SelectFirefoxCommand { get; }

    public IAsyncRelayCommand SelectChromeCommand { get; }

    public IAsyncRelayCommand SelectEdgeCommand { get; }

    public IAsyncRelayCommand OpenSettingsFolderCommand { get; }

    public IAsyncRelayCommand ClearLogsCommand { get; }

    public IAsyncRelayCommand DeleteApiTokenCommand { get; }

    public IAsyncRelayCommand DeleteCloudflaredCommand { get; }

    public void Show()
    {
        IsLogsCleared = false;
        IsApiTokenDeleted = false;
        IsCloudflaredDeleted = false;
        IsVisible = true;
        // Fire-and-forget: RefreshAsync handles its own failures.
        _ = RefreshAsync();
    }

    internal async Task RefreshAsync()
    {
        try
        {
            SelectedBrowser = await _preferences.GetPreferredBrowserAsync();
        }
        catch
        {
            // The sheet keeps the current selection when preferences cannot be read.
        }

        try
        {
            HasApiToken = await _actions.HasApiTokenAsync();
        }
        catch
        {
            // Secure storage may be unavailable (for example no secret-tool); then there is no
            // token to delete.
            HasApiToken = false;
        }

        await RefreshCloudflaredAsync();
    }

    private void Hide()
    {
        IsVisible = false;
    }

    private async Task RefreshCloudflaredAsync()
    {
        try
        {
            HasCloudflaredExecutable = await _actions.HasCloudflareExecutableAsync();
            CanDeleteCloudflared = await _actions.CanDeleteCloudflareExecutableAsync();
        }
        catch
        {
            CanDeleteCloudflared = false;
        }
    }

    private async Task SelectBrowserAsync(BrowserPreference browser)
    {
        SelectedBrowser = browser;
        try
        {
            await _preferences.SetPreferredBrowserAsync(browser);
        }
        catch
        {
            // The choice still applies for this run when it cannot be saved.
        }
    }

    private async Task OpenSettingsFolderAsync()
    {
        try
        {
            await _actions.OpenSettingsFolderAsync();
        }
        catch
        {
            // No file manager could be started; the sheet stays as it is.
        }
    }

    private async Task ClearLogsAsync()
    {
        try
        {
            await _actions.ClearLogsAsync();
            IsLogsCleared = true;
        }
        catch
        {
            // A file that could not be deleted leaves the button in place to try again.
        }
    }

    private async Task DeleteApiTokenAsync()
    {
        try
        {
            await _actions.DeleteApiTokenAsync();
            IsApiTokenDeleted = true;
        }
        catch
        {
            // The token stays; the button stays to try again.
        }
    }

    private async Task DeleteCloudflaredAsync()
    {
        IsDeletingCloudflared = true;
        try
        {
            await _actions.DeleteCloudflareExecutableAsync();
            IsCloudflaredDeleted = true;
            CanDeleteCloudflared = false;
        }
        catch
        {
            // A link started meanwhile, or the file is locked: show the current state again.
            await RefreshCloudflaredAsync();
        }
        finally
        {
            IsDeletingCloudflared = false;
        }
    }
}
