/*
 * Platform label for support logs, with Other for anything beyond the three named platforms.
 */
namespace LorneRa.Core.Services.Diagnostics;

internal enum SupportLogPlatform
{
    Windows,
    MacOS,
    Linux,
    Other
}
