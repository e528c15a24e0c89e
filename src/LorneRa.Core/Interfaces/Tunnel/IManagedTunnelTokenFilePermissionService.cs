namespace LorneRa.Core.Interfaces.Tunnel;

/// <summary>
/// Restricts token files and their directory to the current user.
/// </summary>
public interface IManagedTunnelTokenFilePermissionService
{
    void SecureFile(string path);
    void SecureDirectory(string path);
}
