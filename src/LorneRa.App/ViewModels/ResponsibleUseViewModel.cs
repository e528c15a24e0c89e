/*
 * Holds the app behind a confirmation that the service may require. EnsureAcceptedAsync checks
 * whether acceptance is still needed; if it is, it shows the view and awaits a shared decision
 * task. ContinueAsync saves the acceptance, hides the view and resolves that task with true.
 * ExitAsync runs the action given to SetExitAction and resolves the task with false. A semaphore
 * makes concurrent callers share one pending decision.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.ResponsibleUse;
using LorneRa.App.Models.ResponsibleUse;

namespace LorneRa.App.ViewModels;

public partial class ResponsibleUseViewModel : ViewModelBase
{
    private readonly IResponsibleUseService _responsibleUseService;
    private readonly SemaphoreSlim _visibilityGate = new(1, 1);
    /// <summary>
    /// This field is non-null while the view awaits a decision, and every concurrent
    /// EnsureAcceptedAsync caller awaits the same task.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingDecision;
    /// <summary>
    /// It stays a no-op until SetExitAction supplies a real exit action.
    /// </summary>
    private Func<Task> _exitApplication = () => Task.CompletedTask;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isAcknowledged;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string? _errorText;

    public ResponsibleUseViewModel(IResponsibleUseService responsibleUseService)
    {
        _responsibleUseService = responsibleUseService;
        ContinueCommand = new AsyncRelayCommand(ContinueAsync, CanContinue);
        ExitCommand = new AsyncRelayCommand(ExitAsync);
    }

    public string Title => ResponsibleUseTerms.Title;
    public string BodyText => ResponsibleUseTerms.BodyText;
    public string CheckboxText => ResponsibleUseTerms.CheckboxText;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    public IAsyncRelayCommand ContinueCommand { get; }
    public IAsyncRelayCommand ExitCommand { get; }

    public void SetExitAction(Func<Task> exitApplication) => _exitApplication = exitApplication;

    public async Task<bool> EnsureAcceptedAsync(CancellationToken cancellationToken = default)
    {
        if (!await _responsibleUseService.IsAcceptanceRequiredAsync(cancellationToken))
        {
            return true;
        }

        await _visibilityGate.WaitAsync(cancellationToken);
        Task<bool> decision;
        try
        {
            // Checked again inside the gate, because another caller may have completed acceptance
            // while this one waited.
            if (!await _responsibleUseService.IsAcceptanceRequiredAsync(cancellationToken))
            {
                return true;
            }

            if (_pendingDecision is null)
            {
                // Continuations run asynchronously, so TrySetResult in Complete does not resume
                // waiting callers inline inside the command handler.
                _pendingDecision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Show();
            }

            decision = _pendingDecision.Task;
        }
        finally
        {
            _visibilityGate.Release();
        }

        // Awaited after the gate is released, so other callers can join the same decision while
        // this one waits.
        return await decision;
    }

    private void Show()
    {
        ErrorText = null;
        IsSaving = false;
        IsAcknowledged = false;
        IsVisible = true;
    }

    private bool CanContinue() => IsVisible && IsAcknowledged && !IsSaving;

    private async Task ContinueAsync()
    {
        // Repeats the CanExecute check, so a second call made while saving returns without saving
        // twice.
        if (!CanContinue()) return;
        IsSaving = true;
        ErrorText = null;

        try
        {
            await _responsibleUseService.AcceptAsync();
            Complete(true, hideView: true);
        }
        catch
        {
            // On any failure the view stays open and the pending decision stays unresolved, so the
            // user can retry.
            ErrorText = "LorneRa could not save your confirmation yet. Please try again.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task ExitAsync()
    {
        try
        {
            await _exitApplication();
        }
        catch
        {
        }
        finally
        {
            // Resolves the decision with false even when the exit action throws, and leaves the
            // view visible.
            Complete(false, hideView: false);
        }
    }

    private void Complete(bool accepted, bool hideView)
    {
        var pending = _pendingDecision;
        _pendingDecision = null;
        if (hideView)
        {
            IsVisible = false;
            IsAcknowledged = false;
            ErrorText = null;
        }

        // The field is cleared before the task is resolved, so a later EnsureAcceptedAsync that
        // still needs acceptance creates a fresh decision and shows the view again.
        pending?.TrySetResult(accepted);
    }

    partial void OnIsAcknowledgedChanged(bool value) => ContinueCommand.NotifyCanExecuteChanged();
    partial void OnIsSavingChanged(bool value) => ContinueCommand.NotifyCanExecuteChanged();
    partial void OnErrorTextChanged(string? value) => OnPropertyChanged(nameof(HasError));
}
