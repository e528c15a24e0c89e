/*
 * Outcome of the startup diagnostics: healthy or fatal.
 */
namespace LorneRa.Core.Models.Diagnostics;

public enum StartupDiagnosticsSeverity
{
    Healthy,
    Fatal
}
