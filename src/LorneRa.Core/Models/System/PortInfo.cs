using System.Net;

namespace LorneRa.Core.Models.System;

/// <summary>
/// A TCP port that something on this computer listens on, with the address it is bound to.
/// </summary>
public class PortInfo
{
    public int Port { get; set; }

    public IPAddress Address { get; set; } = IPAddress.Loopback;
}
