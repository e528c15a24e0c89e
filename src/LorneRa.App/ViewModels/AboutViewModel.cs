/*
 * Backs an about panel: it exposes a version string, commands that pass fixed link addresses to a
 * browser service, a command that shows an optional snake game view model, and an IsVisible flag
 * that Show sets and CloseCommand clears. All commands are created once in the constructor, and
 * every link command goes through OpenAsync.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.ViewModels;

public partial class AboutViewModel : ViewModelBase
{
    public const string WebsiteUrl = "https://product-site.example/en-us/tools/file-tool/";
    public const string DocsUrl = "https://github.com/example-user/example-releases/wiki";
    public const string BugReportUrl = "https://github.com/example-user/example-releases/issues/new?template=bug_report.yml";
    public const string YouTubeUrl = "https://www.youtube.com/@example-channel";
    public const string MicrosoftStoreUrl = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

    private readonly IBrowserService _browserService;
    /// <summary>
    /// Optional. When it is null, the PlaySnakeCommand CanExecute check returns false, so bound
    /// controls can show that command as disabled.
    /// </summary>
    private readonly SnakeGameViewModel? _snakeGame;

    /// <summary>
    /// The toolkit source generator turns this field into a public IsVisible property that raises
    /// change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible;

    public AboutViewModel(
        IBrowserService browserService,
        SnakeGameViewModel? snakeGame = null)
    {
        _browserService = browserService;
        _snakeGame = snakeGame;
        // Computed once at construction, so the text stays the same for the lifetime of this
        // instance.
        VersionText = "Version " + AppVersionInfo.GetCurrentVersion();
        OpenWebsiteCommand = new AsyncRelayCommand(() => OpenAsync(WebsiteUrl));
        OpenDocsCommand = new AsyncRelayCommand(() => OpenAsync(DocsUrl));
        OpenBugReportCommand = new AsyncRelayCommand(() => OpenAsync(BugReportUrl));
        OpenYouTubeCommand = new AsyncRelayCommand(() => OpenAsync(YouTubeUrl));
        OpenMicrosoftStoreCommand = new AsyncRelayCommand(() => OpenAsync(MicrosoftStoreUrl));
        PlaySnakeCommand = new RelayCommand(PlaySnake, () => _snakeGame is not null);
        CloseCommand = new RelayCommand(Hide);
    }

    public string VersionText { get; }

    public IAsyncRelayCommand OpenWebsiteCommand { get; }

    public IAsyncRelayCommand OpenDocsCommand { get; }

    public IAsyncRelayCommand OpenBugReportCommand { get; }

    public IAsyncRelayCommand OpenYouTubeCommand { get; }

    public IAsyncRelayCommand OpenMicrosoftStoreCommand { get; }

    public IRelayCommand PlaySnakeCommand { get; }

    public IRelayCommand CloseCommand { get; }

    public void Show()
    {
        IsVisible = true;
    }

    private void Hide()
    {
        IsVisible = false;
    }

    private void PlaySnake()
    {
        // The null-conditional call does nothing when no game was supplied, even if the command is
        // executed without checking CanExecute.
        _snakeGame?.Show();
    }

    private async Task OpenAsync(string url)
    {
        // Any exception from the browser service is discarded, so a failed open completes the
        // awaited command without faulting it.
        try
        {
            await _browserService.OpenAsync(url);
        }
        catch
        {
        }
    }
}
