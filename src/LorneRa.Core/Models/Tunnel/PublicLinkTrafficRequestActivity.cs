/*
 * Whether a recorded request counts as recent activity or only as a connection.
 */
namespace LorneRa.Core.Models.Tunnel;

public enum PublicLinkTrafficRequestActivity
{
    Recent,
    ConnectionOnly
}
