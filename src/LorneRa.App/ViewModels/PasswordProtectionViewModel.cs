/*
 * Runs a dialog where the user picks whether the tunnel on a port stays open or is password
 * protected, and returns the choice through a task. ShowAsync loads the current protection and
 * password, resets the display flags, shows the dialog and returns a pending task.
 * SetPasswordAsync or Cancel settles that task through Complete, which also clears the password
 * and hides the dialog. IsEnabled, HasExistingPassword and Password drive the computed properties
 * and command guards, and the generated notifications keep bound controls and commands up to date.
 * Reveal and copy feedback run for a set time, and version counters stop an older timer from
 * clearing a newer one's flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Host;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.AppLinks;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;

namespace LorneRa.App.ViewModels;

public partial class PasswordProtectionViewModel : ViewModelBase
{
    /// <summary>
    /// How long the password stays unmasked after a reveal.
    /// </summary>
    private static readonly TimeSpan RevealDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long the copy confirmation replaces the copy icon.
    /// </summary>
    private static readonly TimeSpan CopyConfirmationDuration = TimeSpan.FromSeconds(1);

    private readonly ITunnelPasswordProtectionService _passwordProtectionService;
    private readonly ITunnelPasswordPolicy _passwordPolicy;
    private readonly ITunnelPasswordSessionPolicy _sessionPolicy;
    private readonly IAppUserPreferenceService _userPreferenceService;
    private readonly IClipboardService _clipboardService;
    /// <summary>
    /// Waits for the reveal and copy durations. It is Task.Delay unless the constructor is given
    /// another function.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delayAsync;
    /// <summary>
    /// The result for the dialog now shown. It is null while no dialog is pending and is set back
    /// to null when Complete settles it.
    /// </summary>
    private TaskCompletionSource<PasswordProtectionResult>? _completion;
    /// <summary>
    /// The password the dialog opened with. It is kept when the field is blank and is cleared on
    /// completion or when open mode is chosen.
    /// </summary>
    private string? _currentPassword;
    /// <summary>
    /// Raised by each reveal. A finished delay hides the password only if no later reveal has
    /// started.
    /// </summary>
    private int _revealVersion;
    private int _copyVersion;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private int _port;

    /// <summary>
    /// True means protected mode. The attributes re-raise every dependent property and command
    /// guard, so the mode buttons, password field and Done state follow each toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenMode))]
    [NotifyPropertyChangedFor(nameof(ShowPasswordField))]
    [NotifyPropertyChangedFor(nameof(CanSetPassword))]
    [NotifyPropertyChangedFor(nameof(CanDone))]
    [NotifyPropertyChangedFor(nameof(CanCopyPassword))]
    [NotifyPropertyChangedFor(nameof(ShowRevealPasswordButton))]
    [NotifyPropertyChangedFor(nameof(PasswordValidationError))]
    [NotifyPropertyChangedFor(nameof(HasPasswordValidationError))]
    [NotifyCanExecuteChangedFor(nameof(SelectOpenModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectProtectedModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(DoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevealPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyPasswordCommand))]
    private bool _isEnabled;

    /// <summary>
    /// True only when the dialog opened with protection on. OnIsEnabledChanged clears it when open
    /// mode is chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordWatermark))]
    [NotifyPropertyChangedFor(nameof(CanSetPassword))]
    [NotifyPropertyChangedFor(nameof(CanDone))]
    [NotifyPropertyChangedFor(nameof(PasswordValidationError))]
    [NotifyPropertyChangedFor(nameof(HasPasswordValidationError))]
    [NotifyCanExecuteChangedFor(nameof(SetPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(DoneCommand))]
    private bool _hasExistingPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordChar))]
    private bool _isPasswordRevealed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPasswordCopyIconVisible))]
    private bool _isPasswordCopied;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRevealPasswordButton))]
    private bool _isPasswordFieldFocused;
    /// <summary>
    /// The protection the dialog opened with. When the existing password is kept, it is reused with
    /// only the changed limits replaced.
    /// </summary>
    private TunnelPasswordProtection _currentProtection = TunnelPasswordProtection.Disabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSetPassword))]
    [NotifyPropertyChangedFor(nameof(CanDone))]
    [NotifyPropertyChangedFor(nameof(CanCopyPassword))]
    [NotifyPropertyChangedFor(nameof(ShowRevealPasswordButton))]
    [NotifyPropertyChangedFor(nameof(PasswordValidationError))]
    [NotifyPropertyChangedFor(nameof(HasPasswordValidationError))]
    [NotifyCanExecuteChangedFor(nameof(SetPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(DoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevealPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyPasswordCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    private int _selectedMaxFailedAttempts = TunnelPasswordAttemptLimits.DefaultMaxFailedAttempts;

    /// <summary>
    /// A placeholder until the constructor selects the policy's default option.
    /// </summary>
    [ObservableProperty]
    private PasswordSessionDurationOption _selectedSessionDuration =
        new("30 min", 30);

    public PasswordProtectionViewModel(
        ITunnelPasswordProtectionService passwordProtectionService,
        ITunnelPasswordPolicy passwordPolicy,
        ITunnelPasswordSessionPolicy sessionPolicy,
        IAppUserPreferenceService userPreferenceService,
        IClipboardService clipboardService,
        Func<TimeSpan, Task>? delayAsync = null)
    {
        _passwordProtectionService = passwordProtectionService;
        _passwordPolicy = passwordPolicy;
        _sessionPolicy = sessionPolicy;
        _userPreferenceService = userPreferenceService;
        _clipboardService = clipboardService;
        // Without an injected delay, real time is used.
        _delayAsync = delayAsync ?? Task.Delay;
        SessionDurationOptions = _sessionPolicy.AllowedDurations
            .Select(CreateSessionDurationOption)
            .ToArray();
        // SessionDurationOptions must be built first because FindSessionDurationOption searches
        // it.
        SelectedSessionDuration = FindSessionDurationOption(
            _sessionPolicy.DefaultDuration);
        SetPasswordCommand = new AsyncRelayCommand(
            SetPasswordAsync,
            () => CanSetPassword);
        // Both names point to one command instance, so they run SetPasswordAsync and share one
        // can-execute state.
        DoneCommand = SetPasswordCommand;
        CancelCommand = new RelayCommand(Cancel);
        // Each mode command is enabled only while the other mode is active, so the pair acts as a
        // toggle.
        SelectOpenModeCommand = new RelayCommand(
            SelectOpenMode,
            () => IsEnabled);
        SelectProtectedModeCommand = new RelayCommand(
            SelectProtectedMode,
            () => !IsEnabled);
        // Reveal uses the copy guard: it needs protected mode and a non-blank password.
        RevealPasswordCommand = new AsyncRelayCommand(
            RevealPasswordAsync,
            () => CanCopyPassword);
        CopyPasswordCommand = new AsyncRelayCommand(
            CopyPasswordAsync,
            () => CanCopyPassword);
    }

    public IAsyncRelayCommand SetPasswordCommand { get; }

    public IAsyncRelayCommand DoneCommand { get; }

    public IRelayCommand CancelCommand { get; }

    public IRelayCommand SelectOpenModeCommand { get; }

    public IRelayCommand SelectProtectedModeCommand { get; }

    public IAsyncRelayCommand RevealPasswordCommand { get; }

    public IAsyncRelayCommand CopyPasswordCommand { get; }

    public bool IsOpenMode => !IsEnabled;

    public bool ShowPasswordField => IsEnabled;

    /// <summary>
    /// Hidden maps to '*' and revealed maps to '\0', the value the bound field uses for masking.
    /// </summary>
    public char PasswordChar => IsPasswordRevealed ? '\0' : '*';

    public string PasswordWatermark =>
        HasExistingPassword
            ? "Keep current or enter new"
            : "Enter (min 8 char)";

    public bool IsPasswordCopyIconVisible => !IsPasswordCopied;

    /// <summary>
    /// Range(3, 8) yields eight values, 3 through 10.
    /// </summary>
    public IReadOnlyList<int> FailedAttemptOptions { get; } = Enumerable
        .Range(3, 8)
        .ToArray();

    public string PasswordRulesMessage => _passwordPolicy.RulesDescription;

    public string PasswordValidationError =>
        GetPasswordValidationError() ?? string.Empty;

    public bool HasPasswordValidationError => PasswordValidationError.Length > 0;

    /// <summary>
    /// Open mode can always be confirmed. Protected mode needs either the kept existing password or
    /// a new one that passes the policy. For example, a dialog opened with protection and a blank
    /// field is keeping the password, so it returns true.
    /// </summary>
    public bool CanSetPassword =>
        !IsEnabled ||
        IsKeepingExistingPassword ||
        _passwordPolicy.Validate(Password).IsValid;

    public bool CanDone => CanSetPassword;

    /// <summary>
    /// A whitespace-only password counts as empty.
    /// </summary>
    public bool CanCopyPassword =>
        IsEnabled && !string.IsNullOrWhiteSpace(Password);

    public bool ShowRevealPasswordButton =>
        IsPasswordFieldFocused && CanCopyPassword;

    public IReadOnlyList<PasswordSessionDurationOption> SessionDurationOptions { get; }

    public string FailedAttemptInfoMessage =>
        "After this many wrong passwords, new password attempts from the same visitor are blocked for 5 minutes.";

    public string SessionDurationInfoMessage =>
        "After a visitor enters the correct password, their password session expires after this time.";

    /// <summary>
    /// A dialog that is still pending is settled with null first, so its caller sees a cancel. The
    /// attempt limit and session length come from the current protection when it is on, and from
    /// saved preferences otherwise. IsEnabled is set after the password fields, so when it switches
    /// to false, OnIsEnabledChanged clears those fields again.
    /// </summary>
    public Task<PasswordProtectionResult> ShowAsync(PasswordProtectionRequest request)
    {
        CloseCurrentCompletion();

        _currentProtection = request.CurrentProtection;
        _currentPassword = request.CurrentPassword;
        Port = request.Port;
        Password = request.CurrentPassword ?? string.Empty;
        IsPasswordRevealed = false;
        IsPasswordCopied = false;
        IsPasswordFieldFocused = false;
        SelectedMaxFailedAttempts = _currentProtection.IsEnabled
            ? _currentProtection.MaxFailedAttempts
            : _userPreferenceService.GetPreferredPasswordMaxFailedAttempts();
        SelectedSessionDuration = FindSessionDurationOption(
            _currentProtection.IsEnabled
                ? _currentProtection.AccessSessionDuration
                : TimeSpan.FromMinutes(_userPreferenceService.GetPreferredPasswordSessionMinutes()));
        HasExistingPassword = _currentProtection.IsEnabled;
        IsEnabled = _currentProtection.IsEnabled;
        IsVisible = true;
        // Code that awaits the task does not run inline inside TrySetResult, so it runs after
        // Complete has finished resetting state.
        _completion = new TaskCompletionSource<PasswordProtectionResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        return _completion.Task;
    }

    /// <summary>
    /// The guard is checked again because the command can run after its state changes. When
    /// protection is on and the field is blank, the stored password falls back to the opening one.
    /// For example, opening with "secret123" and leaving the field empty stores "secret123". Open
    /// mode stores null.
    /// </summary>
    private async Task SetPasswordAsync()
    {
        if (!CanSetPassword)
        {
            return;
        }

        var protection = CreateResultProtection();
        await SavePreferredPasswordSettingsAsync();
        var passwordToStore = protection.IsEnabled
            ? string.IsNullOrWhiteSpace(Password) ? _currentPassword : Password
            : null;
        Complete(new PasswordProtectionResult(protection, passwordToStore));
    }

    /// <summary>
    /// Open mode yields Disabled. A kept password reuses the opening protection and applies only
    /// the limits that differ. A new password goes to the protection service.
    /// </summary>
    private TunnelPasswordProtection CreateResultProtection()
    {
        if (!IsEnabled)
        {
            return TunnelPasswordProtection.Disabled;
        }

        if (IsKeepingExistingPassword)
        {
            var protection = _currentProtection;
            if (protection.MaxFailedAttempts != SelectedMaxFailedAttempts)
            {
                protection = protection.WithMaxFailedAttempts(
                    SelectedMaxFailedAttempts);
            }

            if (protection.AccessSessionDuration != SelectedSessionDuration.Duration)
            {
                protection = protection.WithAccessSessionDuration(
                    SelectedSessionDuration.Duration);
            }

            return protection;
        }

        return _passwordProtectionService.Create(
            Password,
            SelectedMaxFailedAttempts,
            SelectedSessionDuration.Duration);
    }

    /// <summary>
    /// The existing password counts as kept when the field is blank or matches it exactly by
    /// ordinal comparison. This applies only while the password the dialog opened with is still
    /// held; leaving protected mode drops it.
    /// </summary>
    private bool IsKeepingExistingPassword =>
        HasExistingPassword &&
        (string.IsNullOrWhiteSpace(Password) ||
         string.Equals(Password, _currentPassword, StringComparison.Ordinal));

    /// <summary>
    /// Gives null, and so no shown error, in open mode or while the existing password is kept. Only
    /// a newly typed password is checked.
    /// </summary>
    private string? GetPasswordValidationError()
    {
        if (!IsEnabled || IsKeepingExistingPassword)
        {
            return null;
        }

        var validation = _passwordPolicy.Validate(Password);
        return validation.IsValid ? null : validation.ErrorMessage;
    }

    private void Cancel()
    {
        Complete(null);
    }

    private void SelectOpenMode()
    {
        IsEnabled = false;
    }

    private void SelectProtectedMode()
    {
        IsEnabled = true;
    }

    /// <summary>
    /// A duration the policy rejects is replaced by the default, and minutes are truncated, so 90.5
    /// becomes 90. If no option has those minutes, the option with the default minutes is used, and
    /// First throws if that is missing too.
    /// </summary>
    private PasswordSessionDurationOption FindSessionDurationOption(
        TimeSpan duration)
    {
        var normalizedDuration = _sessionPolicy.IsValidSessionDuration(duration)
            ? duration
            : _sessionPolicy.DefaultDuration;
        var normalizedMinutes = (int)normalizedDuration.TotalMinutes;
        return SessionDurationOptions.FirstOrDefault(option =>
                option.Minutes == normalizedMinutes) ??
            SessionDurationOptions.First(option =>
                option.Minutes == _sessionPolicy.DefaultSessionMinutes);
    }

    /// <summary>
    /// Whole hours get hour labels, so 60 becomes "1 hour", 120 becomes "2 hours" and 45 becomes
    /// "45 min".
    /// </summary>
    private static PasswordSessionDurationOption CreateSessionDurationOption(
        TimeSpan duration)
    {
        var minutes = (int)duration.TotalMinutes;
        if (minutes % 60 == 0)
        {
            var hours = minutes / 60;
            return new PasswordSessionDurationOption(
                hours == 1 ? "1 hour" : $"{hours} hours",
                minutes);
        }

        return new PasswordSessionDurationOption($"{minutes} min", minutes);
    }

    /// <summary>
    /// The attempt limit is saved before the minutes. If the first save throws, the second is
    /// skipped.
    /// </summary>
    private async Task SavePreferredPasswordSettingsAsync()
    {
        try
        {
            await _userPreferenceService.SetPreferredPasswordMaxFailedAttemptsAsync(
                SelectedMaxFailedAttempts);
            await _userPreferenceService.SetPreferredPasswordSessionMinutesAsync(
                SelectedSessionDuration.Minutes);
        }
        catch
        {
            // Preferences are optional; don't block tunnel protection setup.
        }
    }

    /// <summary>
    /// Each call starts a new version. If reveals happen at 0 s and 1 s, the first delay ends at 2
    /// s with an outdated version, so the password stays shown until 3 s. The finally block hides
    /// it even if the delay throws.
    /// </summary>
    private async Task RevealPasswordAsync()
    {
        var version = ++_revealVersion;
        IsPasswordRevealed = true;
        try
        {
            await _delayAsync(RevealDuration);
        }
        finally
        {
            if (version == _revealVersion)
            {
                IsPasswordRevealed = false;
            }
        }
    }

    /// <summary>
    /// A failed clipboard copy returns before any confirmation is shown. The confirmation uses the
    /// same version check as reveal.
    /// </summary>
    private async Task CopyPasswordAsync()
    {
        if (!CanCopyPassword)
        {
            return;
        }

        try
        {
            await _clipboardService.CopyAsync(Password);
        }
        catch
        {
            return;
        }

        var version = ++_copyVersion;
        IsPasswordCopied = true;
        try
        {
            await _delayAsync(CopyConfirmationDuration);
        }
        finally
        {
            if (version == _copyVersion)
            {
                IsPasswordCopied = false;
            }
        }
    }

    /// <summary>
    /// Does nothing when no dialog is pending.
    /// </summary>
    private void CloseCurrentCompletion()
    {
        if (_completion is null)
        {
            return;
        }

        Complete(null);
    }

    /// <summary>
    /// The pending task is captured before the field is nulled, and all state is reset before the
    /// result is delivered. A null result means cancel. TrySetResult does nothing if the task was
    /// already settled.
    /// </summary>
    private void Complete(PasswordProtectionResult? result)
    {
        var completion = _completion;
        Password = string.Empty;
        IsPasswordRevealed = false;
        IsPasswordCopied = false;
        IsPasswordFieldFocused = false;
        IsVisible = false;
        _currentPassword = null;
        _completion = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// Choosing open mode drops the password and the existing-password flag. Switching back to
    /// protected then needs a new password that passes the policy, because a blank field no longer
    /// counts as keeping one.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        if (value)
        {
            return;
        }

        Password = string.Empty;
        HasExistingPassword = false;
        IsPasswordRevealed = false;
        IsPasswordCopied = false;
        IsPasswordFieldFocused = false;
        _currentPassword = null;
    }
}
