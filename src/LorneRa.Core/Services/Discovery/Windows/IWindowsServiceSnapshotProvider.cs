/*
 * Windows-only list of service-to-process snapshots.
 */
using System.Runtime.Versioning;

namespace LorneRa.Core.Services.Discovery.Windows;

[SupportedOSPlatform("windows")]
internal interface IWindowsServiceSnapshotProvider
{
    IReadOnlyList<WindowsServiceProcessSnapshot> GetServices();
}
