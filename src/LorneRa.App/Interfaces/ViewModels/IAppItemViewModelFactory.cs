/*
 * Builds an item view model for each discovered local app.
 */
using LorneRa.App.ViewModels;
using LorneRa.Core.Models.Discovery;

namespace LorneRa.App.Interfaces.ViewModels;

public interface IAppItemViewModelFactory
{
    AppItemViewModel Create(LocalApp app);
}
