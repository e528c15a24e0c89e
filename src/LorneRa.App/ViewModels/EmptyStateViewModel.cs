namespace LorneRa.App.ViewModels;

/// <summary>
/// Shown in place of the list while no local app is found; its view holds only fixed text.
/// </summary>
public class EmptyStateViewModel : ViewModelBase
{
}
