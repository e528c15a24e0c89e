namespace LorneRa.App.Models.Notifications;

/// <summary>
/// One toast: its kind sets the colour, and Message may be left out for a title-only toast.
/// </summary>
public sealed record ToastRequest(ToastKind Kind, string Title, string? Message);
