/*
 * Restricts a file or directory to the current user. On Windows it replaces the access control
 * with a single full-control rule for the current user's security identifier and no inherited
 * rules; elsewhere it sets Unix permission bits.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using LorneRa.Core.Interfaces.Tunnel;

namespace LorneRa.Core.Services.Host.Tunnel;

/// <summary>
/// Leaves token files readable only by the current user: mode 600 for files and 700 for the
/// directory on Linux and macOS, and an ACL with only the current user, no inherited entries, on
/// Windows.
/// </summary>
public sealed class ManagedTunnelTokenFilePermissionService : IManagedTunnelTokenFilePermissionService
{
    public void SecureFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new FileSecurity();
            // Protecting the rule list without preserving inheritance drops the rules the file
            // would otherwise get from its parent folder.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl, AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(security);
            return;
        }

        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public void SecureDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // The inheritance flags make the rule apply to subfolders and files created inside the
            // directory later, and not only to the directory itself.
            security.AddAccessRule(new FileSystemAccessRule(
                CurrentUser(),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(path).SetAccessControl(security);
            return;
        }

        // The execute bit on a directory is what allows opening the entries inside it, so the
        // directory gets 700 rather than 600.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User ?? throw new InvalidOperationException("The current Windows user has no security identifier.");
    }
}
