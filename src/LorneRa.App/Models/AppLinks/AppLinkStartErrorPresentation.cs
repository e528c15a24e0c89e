namespace LorneRa.App.Models.AppLinks;

/// <summary>
/// How a failed link start was shown: ShownInPanel is true when one of the info sheets (rate
/// limit, tunnel error, three-link limit) took it, false when it went to an error toast.
/// </summary>
public sealed record AppLinkStartErrorPresentation(
    string Title,
    string Message,
    bool ShownInPanel);
