/*
 * Reads the list of TCP listener records.
 */
namespace LorneRa.Core.Services.Discovery.Windows;

internal interface IWindowsTcpTableReader
{
    IReadOnlyList<WindowsTcpListenerRecord> GetListeners();
}
