/*
 * Immutable record naming a dismissal's source; Target stays null unless given.
 */
namespace LorneRa.App.Interfaces.Host;

public sealed record ShellDismissalRequest(
    string Source,
    string? Target = null);
