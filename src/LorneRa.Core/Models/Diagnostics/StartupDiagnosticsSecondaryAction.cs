namespace LorneRa.Core.Models.Diagnostics;

/// <summary>
/// The middle button of the startup screen: copy TechnicalDetails to the clipboard, or open the
/// support log folder.
/// </summary>
public enum StartupDiagnosticsSecondaryAction
{
    None,
    CopyDetails,
    OpenLogsFolder
}
