namespace LorneRa.App.ViewModels;

/// <summary>
/// The footer under the window content. It holds no state yet.
/// </summary>
public sealed class FooterViewModel : ViewModelBase
{
}
