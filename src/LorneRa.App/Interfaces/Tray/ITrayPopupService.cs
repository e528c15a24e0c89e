/*
 * Shows, hides or toggles the tray popup, reports the live app count, and takes close callbacks
 * from the host.
 */
namespace LorneRa.App.Interfaces.Tray;

public interface ITrayPopupService
{
    int LiveAppCount { get; }
    void Hide();
    void Show();
    void Toggle();

    void SetCloseApplication(
        Func<int, Task> closeApplication);

    void SetCloseApplication(
        Func<int, Task> closeApplication,
        Func<Task> exitApplication);
}
