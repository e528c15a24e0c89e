using Avalonia.Threading;
using LorneRa.App.Interfaces.Host;

namespace LorneRa.App.Services.Host.UI;

/// <summary>
/// Queues work on the Avalonia UI thread.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
