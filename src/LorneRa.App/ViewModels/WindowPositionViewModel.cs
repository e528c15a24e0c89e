/*
 * Backs a window-position picker with four corner commands and an edge offset in DIPs, rounded to
 * a whole number and kept within 0–96. Each user change goes at once to the callback set through
 * SetApplyAction and is then saved through the preference service. Show loads the saved values,
 * and the _isRefreshing flag stops that load from reapplying or re-saving the offset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Preferences;
using LorneRa.App.Models.Preferences;

namespace LorneRa.App.ViewModels;

public sealed partial class WindowPositionViewModel : ViewModelBase
{
    private readonly IAppUserPreferenceService _preferences;
    /// <summary>
    /// Set while RefreshAsync loads so OnEdgeOffsetDipChanged ignores changes that come from stored
    /// values rather than from the user.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// No-op default so ApplyCurrentPlacement can run before SetApplyAction is called.
    /// </summary>
    private Action<TrayWindowPlacement, double> _applyPlacement = (_, _) => { };

    public WindowPositionViewModel(IAppUserPreferenceService preferences)
    {
        _preferences = preferences;
        SelectTopLeftCommand = new AsyncRelayCommand(() => SelectAsync(TrayWindowPlacement.TopLeft));
        SelectTopRightCommand = new AsyncRelayCommand(() => SelectAsync(TrayWindowPlacement.TopRight));
        SelectBottomLeftCommand = new AsyncRelayCommand(() => SelectAsync(TrayWindowPlacement.BottomLeft));
        SelectBottomRightCommand = new AsyncRelayCommand(() => SelectAsync(TrayWindowPlacement.BottomRight));
        CloseCommand = new RelayCommand(Hide);
    }

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTopLeftSelected))]
    [NotifyPropertyChangedFor(nameof(IsTopRightSelected))]
    [NotifyPropertyChangedFor(nameof(IsBottomLeftSelected))]
    [NotifyPropertyChangedFor(nameof(IsBottomRightSelected))]
    private TrayWindowPlacement _selectedPlacement = AppUserPreferences.DefaultTrayWindowPlacement;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdgeOffsetLabel))]
    private double _edgeOffsetDip = 24d;

    public bool IsTopLeftSelected => SelectedPlacement == TrayWindowPlacement.TopLeft;

    public bool IsTopRightSelected => SelectedPlacement == TrayWindowPlacement.TopRight;

    public bool IsBottomLeftSelected => SelectedPlacement == TrayWindowPlacement.BottomLeft;

    public bool IsBottomRightSelected => SelectedPlacement == TrayWindowPlacement.BottomRight;

    public double MinEdgeOffsetDip => 0d;

    public double MaxEdgeOffsetDip => 96d;

    /// <summary>
    /// Rounds the same way as normalization, e.g. 24.5 shows "25 px".
    /// </summary>
    public string EdgeOffsetLabel => $"{Math.Round(EdgeOffsetDip, MidpointRounding.AwayFromZero)} px";

    public IAsyncRelayCommand SelectTopLeftCommand { get; }

    public IAsyncRelayCommand SelectTopRightCommand { get; }

    public IAsyncRelayCommand SelectBottomLeftCommand { get; }

    public IAsyncRelayCommand SelectBottomRightCommand { get; }

    public IRelayCommand CloseCommand { get; }

    public void SetApplyAction(Action<TrayWindowPlacement, double>? applyPlacement)
    {
        _applyPlacement = applyPlacement ?? ((_, _) => { });
    }

    public void Show()
    {
        IsVisible = true;
        // Not awaited; the panel shows at once and the values update when loading finishes.
        _ = RefreshAsync();
    }

    private void Hide()
    {
        IsVisible = false;
    }

    private async Task RefreshAsync()
    {
        _isRefreshing = true;
        try
        {
            var placement = await _preferences.GetTrayWindowPlacementAsync();
            SelectedPlacement = placement;

            var edgeOffsetDip = await _preferences.GetTrayWindowEdgeOffsetDipAsync();
            // Stored offsets are normalized here because OnEdgeOffsetDipChanged skips
            // normalization during a refresh.
            EdgeOffsetDip = NormalizeEdgeOffsetDip(edgeOffsetDip);
        }
        catch
        {
            // Any load failure resets both values to defaults, even when the placement itself
            // loaded.
            SelectedPlacement = AppUserPreferences.DefaultTrayWindowPlacement;
            EdgeOffsetDip = 24d;
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private async Task SelectAsync(TrayWindowPlacement placement)
    {
        SelectedPlacement = placement;
        // Applied before the save, so the window moves even while the save is still pending.
        ApplyCurrentPlacement();
        await _preferences.SetTrayWindowPlacementAsync(placement);
    }

    private void ApplyCurrentPlacement()
    {
        _applyPlacement(SelectedPlacement, EdgeOffsetDip);
    }

    private Task SaveEdgeOffsetAsync(double edgeOffsetDip)
    {
        return _preferences.SetTrayWindowEdgeOffsetDipAsync(edgeOffsetDip);
    }

    partial void OnEdgeOffsetDipChanged(double value)
    {
        if (_isRefreshing)
            return;

        var normalized = NormalizeEdgeOffsetDip(value);
        // A fractional or out-of-range value is replaced by its normalized form, which re-enters
        // this handler; that second pass applies and saves, e.g. 130 becomes 96, then 96 is
        // applied and saved.
        if (Math.Abs(normalized - value) > double.Epsilon)
        {
            EdgeOffsetDip = normalized;
            return;
        }

        ApplyCurrentPlacement();
        _ = SaveEdgeOffsetAsync(normalized);
    }

    private static double NormalizeEdgeOffsetDip(double edgeOffsetDip)
    {
        // NaN or infinity falls back to the 24 default; otherwise 12.5 rounds to 13 and -3 clamps
        // to 0.
        if (double.IsNaN(edgeOffsetDip) || double.IsInfinity(edgeOffsetDip))
            return 24d;

        return Math.Clamp(
            Math.Round(edgeOffsetDip, MidpointRounding.AwayFromZero),
            0d,
            96d);
    }
}
