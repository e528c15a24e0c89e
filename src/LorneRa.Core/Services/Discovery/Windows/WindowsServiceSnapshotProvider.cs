using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// Lists the running Win32 services and their process ids through the Service Control Manager
/// (EnumServicesStatusEx with SC_ENUM_PROCESS_INFO).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsServiceSnapshotProvider : IWindowsServiceSnapshotProvider
{
    private const uint ScManagerEnumerateService = 0x0004;
    private const int ScEnumProcessInfo = 0;
    private const uint ServiceWin32 = 0x00000030;
    private const uint ServiceActive = 0x00000001;
    private const int ErrorMoreData = 234;

    public IReadOnlyList<WindowsServiceProcessSnapshot> GetServices()
    {
        var manager = OpenSCManager(null, null, ScManagerEnumerateService);
        if (manager == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var services = new List<WindowsServiceProcessSnapshot>();
            var resumeHandle = 0u;
            var bufferSize = 0;
            while (true)
            {
                var buffer = Marshal.AllocHGlobal(Math.Max(bufferSize, 1));
                try
                {
                    var done = EnumServicesStatusEx(
                        manager, ScEnumProcessInfo, ServiceWin32, ServiceActive, buffer, bufferSize,
                        out var bytesNeeded, out var returned, ref resumeHandle, null);
                    var error = done ? 0 : Marshal.GetLastWin32Error();
                    if (error is not 0 and not ErrorMoreData)
                    {
                        throw new Win32Exception(error);
                    }

                    var entrySize = Marshal.SizeOf<EnumServiceStatusProcess>();
                    for (var index = 0; index < returned; index++)
                    {
                        var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(buffer + index * entrySize);
                        services.Add(new WindowsServiceProcessSnapshot(
                            Marshal.PtrToStringUni(entry.ServiceName) ?? string.Empty,
                            (int)entry.Status.ProcessId));
                    }

                    if (done)
                    {
                        return services;
                    }

                    bufferSize = Math.Max(bytesNeeded, bufferSize);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EnumServiceStatusProcess
    {
        public IntPtr ServiceName;
        public IntPtr DisplayName;
        public ServiceStatusProcess Status;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "EnumServicesStatusExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumServicesStatusEx(
        IntPtr manager,
        int infoLevel,
        uint serviceType,
        uint serviceState,
        IntPtr services,
        int bufferSize,
        out int bytesNeeded,
        out int servicesReturned,
        ref uint resumeHandle,
        string? groupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
