using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// Reads a process's name and session, and the account of its token (LocalSystem, LocalService and
/// NetworkService count as system accounts). Processes this user may not open, such as System
/// (pid 4, the owner of http.sys listeners), come back without an account.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsProcessInspector : IWindowsProcessInspector
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public WindowsProcessSnapshot GetSnapshot(int processId)
    {
        string? processName;
        int? sessionId;
        try
        {
            using var process = Process.GetProcessById(processId);
            processName = process.ProcessName;
            sessionId = process.SessionId;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return new WindowsProcessSnapshot(processId, null, null, null, false);
        }

        var (userName, isSystemAccount) = ReadAccount(processId);
        return new WindowsProcessSnapshot(processId, processName, userName, sessionId, isSystemAccount);
    }

    private static (string? UserName, bool IsSystemAccount) ReadAccount(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return (null, false);
        }

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
            {
                return (null, false);
            }

            try
            {
                using var identity = new WindowsIdentity(token);
                var user = identity.User;
                var isSystemAccount = identity.IsSystem
                                      || user?.IsWellKnown(WellKnownSidType.LocalServiceSid) == true
                                      || user?.IsWellKnown(WellKnownSidType.NetworkServiceSid) == true;
                return (identity.Name, isSystemAccount);
            }
            finally
            {
                CloseHandle(token);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or ArgumentException
                                       or IdentityNotMappedException)
        {
            return (null, false);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
