namespace LorneRa.App.Interfaces.Tray;

/// <summary>
/// Owns the tray icon for the life of the process; resolving it builds the shell behind it.
/// </summary>
public interface ITrayService
{
}
