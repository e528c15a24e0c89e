/*
 * Wraps a CustomDomainZone for display, adding observable selection and numbering state and
 * exposing the zone's name and account name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.App.ViewModels.CustomUrls;

public sealed partial class CustomDomainZoneViewModel : ObservableObject
{
    public CustomDomainZoneViewModel(CustomDomainZone zone)
    {
        Zone = zone;
    }

    public CustomDomainZone Zone { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _displayNumber;

    public string Name => Zone.Name;

    /// <summary>
    /// A null, empty or whitespace account name shows as "Cloudflare"; any other value is passed
    /// through untrimmed.
    /// </summary>
    public string AccountName =>
        string.IsNullOrWhiteSpace(Zone.AccountName)
            ? "Cloudflare"
            : Zone.AccountName;
}
