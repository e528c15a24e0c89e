namespace LorneRa.App.Models.Icons;

/// <summary>
/// Which icon artwork is shown: Live while at least one app has a public link.
/// </summary>
public enum AppIconState
{
    Idle,
    Live,
}
