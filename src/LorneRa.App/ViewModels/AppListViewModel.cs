using System.Collections.ObjectModel;

namespace LorneRa.App.ViewModels;

/// <summary>
/// Shows the rows MainViewModel keeps; the collection is shared, not copied.
/// </summary>
public class AppListViewModel : ViewModelBase
{
    public AppListViewModel(ObservableCollection<AppItemViewModel> apps)
    {
        Apps = apps;
    }

    public ObservableCollection<AppItemViewModel> Apps { get; }
}
