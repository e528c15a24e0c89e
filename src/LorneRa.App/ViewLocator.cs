using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LorneRa.App.ViewModels;

namespace LorneRa.App;

/// <summary>
/// Builds the view for a view model by name: LorneRa.App.ViewModels[.Sub].FooViewModel is shown by
/// LorneRa.App.Views[.Sub].FooView. The few views named otherwise are listed in ViewNameOverrides.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private const string ViewModelSuffix = "ViewModel";

    private static readonly Dictionary<string, string> ViewNameOverrides = new(StringComparer.Ordinal)
    {
        ["LorneRa.App.ViewModels.ShutdownConfirmationViewModel"] = "LorneRa.App.Views.ShutdownConfirmationSheet",
    };

    public Control? Build(object? data)
    {
        if (data is null)
        {
            return null;
        }

        var viewModelType = data.GetType();
        var viewName = ViewNameOverrides.TryGetValue(viewModelType.FullName ?? string.Empty, out var overrideName)
            ? overrideName
            : GetViewName(viewModelType);
        var viewType = viewName is null ? null : viewModelType.Assembly.GetType(viewName);

        if (viewType is null)
        {
            return new TextBlock { Text = "View not found for " + viewModelType.FullName };
        }

        return (Control)Activator.CreateInstance(viewType)!;
    }

    public bool Match(object? data) => data is ViewModelBase;

    private static string? GetViewName(Type viewModelType)
    {
        var fullName = viewModelType.FullName;
        if (fullName is null || !fullName.EndsWith(ViewModelSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        // Only the namespace segment and the suffix change: ".ViewModels." becomes ".Views.", and
        // the trailing "ViewModel" becomes "View".
        var viewName = fullName.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal);
        return viewName[..^ViewModelSuffix.Length] + "View";
    }
}
