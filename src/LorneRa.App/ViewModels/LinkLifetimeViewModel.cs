/*
 * Drives a dialog for choosing how long a link stays valid, returning the user's choice as an
 * awaitable result. ShowAsync fills the fields from the current settings or the saved preferences,
 * shows the dialog and returns a task that stays pending until Apply or Cancel completes it.
 * Choosing a preset rewrites the minute, hour and day text fields with that preset's duration.
 * Apply saves the choice as the new preference, then resolves the task with settings built from
 * the parsed fields.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.AppLinks;

namespace LorneRa.App.ViewModels;

public partial class LinkLifetimeViewModel : ViewModelBase
{
    private readonly IAppUserPreferenceService _userPreferenceService;
    /// <summary>
    /// The pending dialog result, or null when no dialog is waiting; Complete clears it so each
    /// task is resolved once.
    /// </summary>
    private TaskCompletionSource<LinkLifetimeResult>? _completion;

    public LinkLifetimeViewModel(IAppUserPreferenceService userPreferenceService)
    {
        _userPreferenceService = userPreferenceService;
        ExpirationPresetOptions =
        [
            new LinkLifetimePresetOption("15 min", LinkLifetimePresetKind.FifteenMinutes),
            new LinkLifetimePresetOption("30 min", LinkLifetimePresetKind.ThirtyMinutes),
            new LinkLifetimePresetOption("1 hour", LinkLifetimePresetKind.OneHour),
            new LinkLifetimePresetOption("3 hours", LinkLifetimePresetKind.ThreeHours),
            new LinkLifetimePresetOption("1 day", LinkLifetimePresetKind.OneDay),
            new LinkLifetimePresetOption("Today", LinkLifetimePresetKind.Today),
            new LinkLifetimePresetOption("Custom", LinkLifetimePresetKind.Custom)
        ];
        // Assigns the backing field, so OnSelectedExpirationPresetChanged does not run here; the
        // default texts "15", "0" and "0" already match the 15-minute preset.
        _selectedExpirationPreset = ExpirationPresetOptions[0];
        ApplyCommand = new AsyncRelayCommand(ApplyAsync);
        CancelCommand = new RelayCommand(Cancel);
        // Each mode command can execute only when it would change IsEnabled; the attributes on
        // _isEnabled re-query both commands.
        SelectOpenModeCommand = new RelayCommand(SelectOpenMode, () => IsEnabled);
        SelectExpiresModeCommand = new RelayCommand(SelectExpiresMode, () => !IsEnabled);
    }

    public IAsyncRelayCommand ApplyCommand { get; }

    public IRelayCommand CancelCommand { get; }

    public IRelayCommand SelectOpenModeCommand { get; }

    public IRelayCommand SelectExpiresModeCommand { get; }

    /// <summary>
    /// The inverse of IsEnabled, so its change notification comes from the attribute on _isEnabled.
    /// </summary>
    public bool IsOpenMode => !IsEnabled;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenMode))]
    [NotifyCanExecuteChangedFor(nameof(SelectOpenModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectExpiresModeCommand))]
    private bool _isEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomDurationFields))]
    private LinkLifetimePresetOption _selectedExpirationPreset;

    [ObservableProperty]
    private string _expirationMinutesText = "15";

    [ObservableProperty]
    private string _expirationHoursText = "0";

    [ObservableProperty]
    private string _expirationDaysText = "0";

    public bool ShowCustomDurationFields => SelectedExpirationPreset.Kind == LinkLifetimePresetKind.Custom;

    public IReadOnlyList<LinkLifetimePresetOption> ExpirationPresetOptions { get; }

    public int MaximumExpirationDays => 40;

    public string ExpirationDurationInfoMessage =>
        $"Choose a preset lifetime or Custom for exact minutes, hours, and days. Custom values accept minutes 0-59, hours 0-23, days 0-{MaximumExpirationDays}.";

    public Task<LinkLifetimeResult?> ShowAsync(LinkLifetimeRequest request)
    {
        // Resolves any earlier caller still awaiting with null, so it is not left waiting when the
        // dialog is reopened.
        CloseCurrentCompletion();
        Port = request.Port;
        IsEnabled = request.CurrentSettings.IsEnabled;
        if (request.CurrentSettings.IsEnabled)
        {
            // ApplySettings sets the preset before the durations, so the stored numbers override
            // the preset's defaults.
            ApplySettings(request.CurrentSettings);
        }
        else
        {
            // Here the durations come first and the preset after, so a preset change rewrites
            // them. For example, with saved OneHour and 5/0/0 the fields show 0/1/0, while a saved
            // Custom keeps 5/0/0. The generated setter skips the change hook if the preset is
            // unchanged.
            SetCustomDuration(
                _userPreferenceService.GetPreferredLinkLifetimeMinutes(),
                _userPreferenceService.GetPreferredLinkLifetimeHours(),
                _userPreferenceService.GetPreferredLinkLifetimeDays());
            SelectedExpirationPreset = FindExpirationPreset(_userPreferenceService.GetPreferredLinkLifetimePreset());
        }

        IsVisible = true;
        // RunContinuationsAsynchronously stops the awaiting caller from running inline inside
        // Complete, which runs within a command handler.
        _completion = new TaskCompletionSource<LinkLifetimeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _completion.Task;
    }

    private async Task ApplyAsync()
    {
        // A failed save is swallowed by SavePreferredLifetimeSettingsAsync, so Apply still
        // completes the dialog.
        await SavePreferredLifetimeSettingsAsync();
        Complete(new LinkLifetimeResult(CreateSettings()));
    }

    private void Cancel()
    {
        Complete(null);
    }

    private void SelectOpenMode()
    {
        IsEnabled = false;
    }

    private void SelectExpiresMode()
    {
        IsEnabled = true;
    }

    private LinkLifetimePresetOption FindExpirationPreset(LinkLifetimePresetKind kind)
    {
        // A kind with no matching option falls back to the first entry, the 15-minute preset.
        return ExpirationPresetOptions.FirstOrDefault(option => option.Kind == kind) ?? ExpirationPresetOptions[0];
    }

    private void ApplySettings(LinkLifetimeSettings settings)
    {
        SelectedExpirationPreset = FindExpirationPreset(settings.Preset);
        SetCustomDuration(settings.Minutes, settings.Hours, settings.Days);
    }

    private void SetCustomDuration(int minutes, int hours, int days)
    {
        ExpirationMinutesText = minutes.ToString();
        ExpirationHoursText = hours.ToString();
        ExpirationDaysText = days.ToString();
    }

    private async Task SavePreferredLifetimeSettingsAsync()
    {
        try
        {
            await _userPreferenceService.SetPreferredLinkLifetimeAsync(
                SelectedExpirationPreset.Kind,
                ParseDurationPart(ExpirationMinutesText),
                ParseDurationPart(ExpirationHoursText),
                ParseDurationPart(ExpirationDaysText));
        }
        catch
        {
        }
    }

    private static int ParseDurationPart(string value)
    {
        // Empty or non-numeric text becomes 0, so "abc" gives 0. No range check is done here, so
        // "-5" stays -5 and "99" stays 99.
        return int.TryParse(value, out int parsedValue) ? parsedValue : 0;
    }

    private LinkLifetimeSettings CreateSettings()
    {
        return LinkLifetimeSettings.Create(
            IsEnabled,
            SelectedExpirationPreset.Kind,
            ParseDurationPart(ExpirationMinutesText),
            ParseDurationPart(ExpirationHoursText),
            ParseDurationPart(ExpirationDaysText));
    }

    private void CloseCurrentCompletion()
    {
        if (_completion is null)
        {
            return;
        }

        Complete(null);
    }

    private void Complete(LinkLifetimeResult? result)
    {
        // The pending task is detached and cleared before it is resolved, so a caller reacting to
        // the result can call ShowAsync again. With no pending task, this only hides the dialog.
        var completion = _completion;
        IsVisible = false;
        _completion = null;
        // The null-forgiving operator lets Cancel deliver null through the non-nullable source;
        // ShowAsync exposes it as LinkLifetimeResult?.
        completion?.TrySetResult(result!);
    }

    partial void OnSelectedExpirationPresetChanged(LinkLifetimePresetOption value)
    {
        // Custom has no case, so switching to it keeps the current fields; going from 1 hour to
        // Custom leaves 0/1/0 to edit. Today sets all three fields to zero.
        switch (value.Kind)
        {
            case LinkLifetimePresetKind.FifteenMinutes:
                SetCustomDuration(15, 0, 0);
                break;
            case LinkLifetimePresetKind.ThirtyMinutes:
                SetCustomDuration(30, 0, 0);
                break;
            case LinkLifetimePresetKind.OneHour:
                SetCustomDuration(0, 1, 0);
                break;
            case LinkLifetimePresetKind.ThreeHours:
                SetCustomDuration(0, 3, 0);
                break;
            case LinkLifetimePresetKind.OneDay:
                SetCustomDuration(0, 0, 1);
                break;
            case LinkLifetimePresetKind.Today:
                SetCustomDuration(0, 0, 0);
                break;
        }
    }
}
