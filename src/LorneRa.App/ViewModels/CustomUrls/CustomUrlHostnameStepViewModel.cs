/*
 * Runs a debounced availability check for a subdomain under the selected zone. Each label edit
 * cancels any pending check, clears the previous result and, for a non-empty normalized label,
 * starts a delayed provider call. A version counter and cancellation token let only the latest
 * check write CheckedFullHostname and the status, and stale results and failures are dropped. The
 * private status field drives the derived boolean flags, and continuing needs status Available
 * plus a returned full hostname. Call Dispose or CancelHostnameCheck when leaving the step so a
 * pending check cannot update it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed partial class CustomUrlHostnameStepViewModel : CustomUrlStepViewModel, IDisposable
{
    /// <summary>
    /// Each edit cancels the pending delay, so the provider is called only once the label has
    /// stayed unchanged for 600 ms.
    /// </summary>
    private static readonly TimeSpan HostnameCheckDelay = TimeSpan.FromMilliseconds(600);

    private readonly ICustomDomainProvider _provider;
    private CancellationTokenSource? _hostnameCheckCts;
    /// <summary>
    /// Incremented on every cancel and every new check; a running check compares its captured value
    /// to this before writing results.
    /// </summary>
    private int _hostnameCheckVersion;
    private CustomDomainHostnameCheckStatus _hostnameStatus = CustomDomainHostnameCheckStatus.Empty;

    [ObservableProperty]
    private string _hostnameLabel = string.Empty;

    [ObservableProperty]
    private string? _hostnameStatusMessage;

    [ObservableProperty]
    private string? _checkedFullHostname;

    public CustomUrlHostnameStepViewModel(ICustomDomainProvider provider, CustomDomainZoneViewModel selectedZone)
        : base(
            "Choose Subdomain",
            $"Enter a subdomain under {selectedZone.Name}.",
            "Publish")
    {
        _provider = provider;
        SelectedZone = selectedZone;
        // The label starts empty, so this only sets the Empty status and starts no provider call.
        ScheduleHostnameCheck();
    }

    public CustomDomainZoneViewModel SelectedZone { get; }

    /// <summary>
    /// Recomputed from the raw label on each read, e.g. " My-App. " gives "my-app".
    /// </summary>
    public string NormalizedHostnameLabel => CustomUrlHostnameNormalizer.NormalizeLabel(HostnameLabel);

    /// <summary>
    /// Both conditions are required, so an Available status without a returned full hostname still
    /// blocks continuing.
    /// </summary>
    public override bool CanContinue => _hostnameStatus == CustomDomainHostnameCheckStatus.Available && !string.IsNullOrWhiteSpace(CheckedFullHostname);

    public bool HasHostnameStatus => !string.IsNullOrWhiteSpace(HostnameStatusMessage);

    public bool IsHostnameChecking => _hostnameStatus == CustomDomainHostnameCheckStatus.Checking;

    public bool IsHostnameAvailable => _hostnameStatus == CustomDomainHostnameCheckStatus.Available;

    public bool IsHostnameUnavailable =>
        _hostnameStatus == CustomDomainHostnameCheckStatus.ExternallyManaged
        || _hostnameStatus == CustomDomainHostnameCheckStatus.ManagedByLorneRa;

    public bool HasHostnameValidationError =>
        _hostnameStatus == CustomDomainHostnameCheckStatus.Invalid
        || _hostnameStatus == CustomDomainHostnameCheckStatus.Error;

    public string HostnamePreview
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CheckedFullHostname))
                return $"https://{CheckedFullHostname}";

            var label = NormalizedHostnameLabel;
            return string.IsNullOrWhiteSpace(label)
                ? "https://"
                : $"https://{label}.{SelectedZone.Name}";
        }
    }

    /// <summary>
    /// Bumping the version as well as cancelling means a check that has already passed its
    /// cancellation points is still discarded when it compares versions.
    /// </summary>
    public void CancelHostnameCheck()
    {
        _hostnameCheckCts?.Cancel();
        _hostnameCheckCts?.Dispose();
        _hostnameCheckCts = null;
        _hostnameCheckVersion++;
    }

    public void Dispose()
    {
        CancelHostnameCheck();
    }

    partial void OnHostnameLabelChanged(string value)
    {
        ScheduleHostnameCheck();
        NotifyCanContinueChanged();
    }

    partial void OnHostnameStatusMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasHostnameStatus));
    }

    partial void OnCheckedFullHostnameChanged(string? value)
    {
        OnPropertyChanged(nameof(HostnamePreview));
        NotifyCanContinueChanged();
    }

    private void ScheduleHostnameCheck()
    {
        CancelHostnameCheck();

        // Clearing the last result first makes CanContinue false while the new label is unchecked.
        CheckedFullHostname = null;
        HostnameStatusMessage = null;
        OnPropertyChanged(nameof(HostnamePreview));
        OnPropertyChanged(nameof(NormalizedHostnameLabel));

        var label = NormalizedHostnameLabel;
        // A label that normalizes to empty, such as "..." or "!!", sets Empty with no message and
        // makes no provider call.
        if (string.IsNullOrWhiteSpace(label))
        {
            SetHostnameStatus(CustomDomainHostnameCheckStatus.Empty, null);
            return;
        }

        SetHostnameStatus(CustomDomainHostnameCheckStatus.Checking, "Checking...");

        // Captured before the task starts so the task can later tell whether it is still the
        // current check.
        var version = ++_hostnameCheckVersion;
        _hostnameCheckCts = new CancellationTokenSource();
        // Not awaited; CheckHostnameAsync catches every exception itself, so none go unobserved.
        _ = CheckHostnameAsync(version, label, _hostnameCheckCts.Token);
    }

    /// <summary>
    /// Waits out the debounce delay, asks the provider, then applies the result only if this check
    /// is still the latest.
    /// </summary>
    private async Task CheckHostnameAsync(int version, string label, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(HostnameCheckDelay, cancellationToken);

            var result = await _provider.CheckHostnameAsync(
                SelectedZone.Zone,
                label,
                cancellationToken);

            // Checked again after the awaits because a newer edit may have started another check
            // while the provider call ran.
            if (version != _hostnameCheckVersion || cancellationToken.IsCancellationRequested)
                return;

            CheckedFullHostname = result.FullHostname;
            SetHostnameStatus(result.Status, result.Message);
        }
        catch (OperationCanceledException)
        {
            // Ignore superseded checks.
        }
        catch
        {
            // Failures from superseded checks are dropped, so only the current check can report
            // Error.
            if (version != _hostnameCheckVersion)
                return;

            CheckedFullHostname = null;
            SetHostnameStatus(CustomDomainHostnameCheckStatus.Error, "Failed to check hostname right now.");
        }
    }

    /// <summary>
    /// The status is a plain field, so every change must pass through here to raise the derived
    /// flags and CanContinue.
    /// </summary>
    private void SetHostnameStatus(CustomDomainHostnameCheckStatus status, string? message)
    {
        _hostnameStatus = status;
        HostnameStatusMessage = message;
        NotifyHostnameStateChanged();
        NotifyCanContinueChanged();
    }

    private void NotifyHostnameStateChanged()
    {
        OnPropertyChanged(nameof(HasHostnameStatus));
        OnPropertyChanged(nameof(IsHostnameChecking));
        OnPropertyChanged(nameof(IsHostnameAvailable));
        OnPropertyChanged(nameof(IsHostnameUnavailable));
        OnPropertyChanged(nameof(HasHostnameValidationError));
        OnPropertyChanged(nameof(HostnamePreview));
    }
}
