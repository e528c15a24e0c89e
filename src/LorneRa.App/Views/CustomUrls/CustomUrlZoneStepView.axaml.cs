/*
 * Makes the Up and Down arrow keys move the zone selection by writing the view model's
 * SelectedZone directly. Other keys are left to the list box.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LorneRa.App.ViewModels.CustomUrls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlZoneStepView : UserControl
{
    public CustomUrlZoneStepView()
    {
        this.InitializeComponent();
        // The handler is registered for the tunnel phase so it runs before the list box's own
        // arrow-key handling. Marking the event handled stops that handling.
        ZoneListBox.AddHandler(
            InputElement.KeyDownEvent,
            OnZoneListKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    private void OnZoneListKeyDown(object? sender, KeyEventArgs args)
    {
        if (DataContext is not CustomUrlZoneStepViewModel viewModel)
        {
            return;
        }

        var delta = args.Key switch
        {
            Key.Up => -1,
            Key.Down => 1,
            _ => 0
        };
        if (delta == 0 || viewModel.Zones.Count == 0)
        {
            return;
        }

        var currentIndex = viewModel.SelectedZone is null
            ? -1
            : viewModel.Zones.IndexOf(viewModel.SelectedZone);
        // With no selection, or a selection not found in Zones, either arrow selects the first
        // zone. Otherwise the index is clamped: Down on the last of 3 zones stays at index 2.
        var nextIndex = currentIndex < 0
            ? 0
            : Math.Clamp(currentIndex + delta, 0, viewModel.Zones.Count - 1);
        viewModel.SelectedZone = viewModel.Zones[nextIndex];
        args.Handled = true;
    }
}
