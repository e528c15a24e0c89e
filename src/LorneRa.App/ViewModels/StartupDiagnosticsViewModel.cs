using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Host;
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Models.Diagnostics;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The blocking startup network check. It is visible while a check runs and stays visible after a
/// fatal result, offering Try again, the result's secondary action and Exit. A retry that passes
/// hides it and raises Passed so startup can continue.
/// </summary>
public sealed partial class StartupDiagnosticsViewModel : ViewModelBase
{
    private const string CheckingMessage = "Checking your network...";
    private const string CheckingHint = "LorneRa needs local and internet access to share apps.";

    private readonly IStartupDiagnosticsService _diagnosticsService;
    private readonly IClipboardService _clipboardService;
    private readonly IFolderLauncher _folderLauncher;
    private readonly ISupportLogDirectoryProvider _logDirectoryProvider;
    private StartupDiagnosticsResult _result = StartupDiagnosticsResult.Healthy;

    /// <summary>
    /// Exit does nothing until SetExitAction supplies a real action.
    /// </summary>
    private Func<Task> _exitApplication = () => Task.CompletedTask;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowActions))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowActions))]
    private bool _isFatal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTitle))]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _message = CheckingMessage;

    [ObservableProperty]
    private string _hint = CheckingHint;

    [ObservableProperty]
    private string _secondaryActionText = string.Empty;

    public StartupDiagnosticsViewModel(
        IStartupDiagnosticsService diagnosticsService,
        IClipboardService clipboardService,
        IFolderLauncher folderLauncher,
        ISupportLogDirectoryProvider logDirectoryProvider)
    {
        _diagnosticsService = diagnosticsService;
        _clipboardService = clipboardService;
        _folderLauncher = folderLauncher;
        _logDirectoryProvider = logDirectoryProvider;
        RetryCommand = new AsyncRelayCommand(RetryAsync);
        SecondaryActionCommand = new AsyncRelayCommand(
            RunSecondaryActionAsync,
            () => _result.SecondaryAction != StartupDiagnosticsSecondaryAction.None);
        ExitCommand = new AsyncRelayCommand(() => _exitApplication());
    }

    /// <summary>
    /// Raised when a retry passes; the first check's result is returned by RunAsync instead.
    /// </summary>
    public event Action? Passed;

    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    public bool ShowActions => IsFatal && !IsBusy;

    public IAsyncRelayCommand RetryCommand { get; }

    public IAsyncRelayCommand SecondaryActionCommand { get; }

    public IAsyncRelayCommand ExitCommand { get; }

    public void SetExitAction(Func<Task> exitApplication) => _exitApplication = exitApplication;

    /// <summary>
    /// Shows the check while it runs. A healthy result hides the screen; a fatal one stays shown.
    /// </summary>
    public async Task<StartupDiagnosticsResult> RunAsync()
    {
        IsVisible = true;
        IsBusy = true;
        IsFatal = false;
        Title = string.Empty;
        Message = CheckingMessage;
        Hint = CheckingHint;
        try
        {
            _result = await _diagnosticsService.RunAsync();
        }
        finally
        {
            IsBusy = false;
        }

        if (!_result.IsFatal)
        {
            IsVisible = false;
            return _result;
        }

        Title = _result.Title;
        Message = _result.Message;
        Hint = _result.Hint;
        SecondaryActionText = _result.SecondaryActionText;
        IsFatal = true;
        SecondaryActionCommand.NotifyCanExecuteChanged();
        return _result;
    }

    private async Task RetryAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var result = await RunAsync();
        if (!result.IsFatal)
        {
            Passed?.Invoke();
        }
    }

    private async Task RunSecondaryActionAsync()
    {
        try
        {
            switch (_result.SecondaryAction)
            {
                case StartupDiagnosticsSecondaryAction.CopyDetails:
                    await _clipboardService.CopyAsync(_result.TechnicalDetails);
                    break;
                case StartupDiagnosticsSecondaryAction.OpenLogsFolder:
                    await _folderLauncher.OpenFolderAsync(_logDirectoryProvider.GetLogDirectory());
                    break;
            }
        }
        catch
        {
            // The screen stays as it is; Try again and Exit still work.
        }
    }
}
