/*
 * Posts an action to the UI dispatcher instead of running it inline.
 */
namespace LorneRa.App.Interfaces.Host;

public interface IUiDispatcher
{
    void Post(Action action);
}
