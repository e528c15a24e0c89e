using CommunityToolkit.Mvvm.ComponentModel;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The base of every view model: property change notification through the MVVM toolkit.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
