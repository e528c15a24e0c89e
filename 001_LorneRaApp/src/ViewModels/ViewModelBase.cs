using CommunityToolkit.Mvvm.ComponentModel;

namespace LorneRa.App.ViewModels;

/// <summary>
/// Base of every view model the shell shows; the view locator finds each one's view by name.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
