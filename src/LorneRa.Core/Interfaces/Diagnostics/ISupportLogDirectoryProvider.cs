namespace LorneRa.Core.Interfaces.Diagnostics;

public interface ISupportLogDirectoryProvider
{
    /// <summary>
    /// The folder that holds the support log files; it need not exist yet.
    /// </summary>
    string GetLogDirectory();
}
