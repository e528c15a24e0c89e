using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Hosting.Interfaces.Setup;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The first-run setup screen: installs cloudflared when it is missing and shows each phase with
/// its percentage. It shows only while setup runs; a failure hides it again and is passed on, so
/// the next link start can try the setup once more.
/// </summary>
public sealed partial class FirstRunSetupViewModel : ViewModelBase
{
    private static readonly TimeSpan CompletionDisplayTime = TimeSpan.FromMilliseconds(800);

    private readonly ICloudflareSetupService _setupService;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isSetupInProgress;

    [ObservableProperty]
    private bool _isSetupComplete;

    [ObservableProperty]
    private string _setupPercentText = "0%";

    [ObservableProperty]
    private string _setupTitle = "Setting up LorneRa";

    [ObservableProperty]
    private string _setupMessage = string.Empty;

    public FirstRunSetupViewModel(ICloudflareSetupService setupService)
    {
        _setupService = setupService;
    }

    public string SetupHint => "This happens only once. LorneRa downloads Cloudflare's tunnel client to create public links.";

    public async Task EnsureReadyAsync()
    {
        if (!_setupService.IsSetupRequired)
        {
            return;
        }

        SetupTitle = "Setting up LorneRa";
        SetupMessage = GetPhaseMessage(TunnelBinarySetupPhase.Checking);
        SetupPercentText = "0%";
        IsSetupComplete = false;
        IsSetupInProgress = true;
        IsVisible = true;
        try
        {
            // Progress is created here, on the UI thread, so its reports come back to it.
            await _setupService.SetupAsync(new Progress<TunnelBinarySetupProgress>(OnProgress));
            IsSetupInProgress = false;
            IsSetupComplete = true;
            SetupTitle = "All set";
            SetupMessage = "LorneRa is ready to share your local apps.";
            await Task.Delay(CompletionDisplayTime);
        }
        finally
        {
            IsSetupInProgress = false;
            IsVisible = false;
        }
    }

    private void OnProgress(TunnelBinarySetupProgress progress)
    {
        if (!IsSetupInProgress)
        {
            return;
        }

        SetupMessage = GetPhaseMessage(progress.Phase);
        if (progress.Percent is { } percent)
        {
            SetupPercentText = string.Create(CultureInfo.InvariantCulture, $"{Math.Round(Math.Clamp(percent, 0, 100))}%");
        }
    }

    private static string GetPhaseMessage(TunnelBinarySetupPhase phase) => phase switch
    {
        TunnelBinarySetupPhase.Checking => "Checking the tunnel client...",
        TunnelBinarySetupPhase.Connecting => "Connecting to the download server...",
        TunnelBinarySetupPhase.Downloading => "Downloading cloudflared...",
        TunnelBinarySetupPhase.Verifying => "Verifying the download...",
        TunnelBinarySetupPhase.Extracting => "Unpacking cloudflared...",
        TunnelBinarySetupPhase.Installing => "Installing cloudflared...",
        TunnelBinarySetupPhase.WritingMetadata => "Finishing the installation...",
        _ => "Ready"
    };
}
