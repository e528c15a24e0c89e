using System.Collections.ObjectModel;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed class CustomUrlZoneStepViewModel : CustomUrlStepViewModel
{
    private CustomDomainZoneViewModel? _selectedZone;

    /// <summary>
    /// Zones are numbered from 1 in the order given; none is selected until the user picks one.
    /// </summary>
    public CustomUrlZoneStepViewModel(IReadOnlyList<CustomDomainZone> zones)
        : base("Choose Domain", "Pick the Cloudflare domain for this link.", "Continue")
    {
        Zones = new ObservableCollection<CustomDomainZoneViewModel>(
            zones.Select((zone, index) => new CustomDomainZoneViewModel(zone) { DisplayNumber = index + 1 }));
    }

    public ObservableCollection<CustomDomainZoneViewModel> Zones { get; }

    public CustomDomainZoneViewModel? SelectedZone
    {
        get => _selectedZone;
        set
        {
            var previous = _selectedZone;
            if (!SetProperty(ref _selectedZone, value))
            {
                return;
            }

            // IsSelected drives the option styling, so exactly the selected zone carries it.
            if (previous is not null)
            {
                previous.IsSelected = false;
            }

            if (value is not null)
            {
                value.IsSelected = true;
            }

            NotifyCanContinueChanged();
        }
    }

    public override bool CanContinue => SelectedZone is not null;
}
