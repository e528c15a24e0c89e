/*
 * Extends port info with optional metadata about the owning process.
 */
using LorneRa.Core.Models.System;

namespace LorneRa.Core.Models.Discovery;

public sealed class ListeningPortInfo : PortInfo
{
    public ProcessMetadata? Process { get; set; }

    /// <summary>
    /// Returns the same instance when it already is a ListeningPortInfo; otherwise copies only Port
    /// and Address and leaves Process null.
    /// </summary>
    public static ListeningPortInfo FromPortInfo(PortInfo portInfo)
    {
        return portInfo as ListeningPortInfo ?? new ListeningPortInfo
        {
            Port = portInfo.Port,
            Address = portInfo.Address
        };
    }
}
