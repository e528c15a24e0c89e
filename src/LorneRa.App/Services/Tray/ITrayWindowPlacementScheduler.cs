/*
 * Delay and post primitives for timing tray placement steps.
 */
namespace LorneRa.App.Services.Tray;

internal interface ITrayWindowPlacementScheduler
{
    Task DelayAsync(TimeSpan delay);
    void Post(Action action);
}
