namespace LorneRa.App.Models.AppLinks;

/// <summary>
/// A snapshot of one app's live link. Port is the port the link was started on, which the app's
/// row may no longer show if the app moved; IsCheckPending is true while this device cannot reach
/// the link yet; ExpiresAtUtc is null for a link without a lifetime.
/// </summary>
public sealed record AppLinkState(
    int Port,
    AppPublishMode Mode,
    string PublicUrl,
    bool IsCheckPending,
    DateTimeOffset? ExpiresAtUtc);
