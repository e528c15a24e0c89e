using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LorneRa.Core.Services.Discovery.Windows;

/// <summary>
/// Reads the IPv4 and IPv6 listener tables with their owning process ids through iphlpapi's
/// GetExtendedTcpTable (TCP_TABLE_OWNER_PID_LISTENER).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsTcpTableReader : IWindowsTcpTableReader
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidListener = 3;
    private const int ErrorInsufficientBuffer = 122;

    public IReadOnlyList<WindowsTcpListenerRecord> GetListeners() =>
        [.. ParseIPv4Table(ReadTable(AfInet)), .. ParseIPv6Table(ReadTable(AfInet6))];

    /// <summary>
    /// MIB_TCPTABLE_OWNER_PID: a DWORD count, then 24-byte rows (state, local address in network
    /// order, local port in network order in the low two bytes, remote address, remote port, pid).
    /// </summary>
    internal static IEnumerable<WindowsTcpListenerRecord> ParseIPv4Table(byte[] table)
    {
        const int rowSize = 24;
        var count = table.Length < 4 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(table);
        for (var row = 0; row < count && 4 + (row + 1) * rowSize <= table.Length; row++)
        {
            var offset = 4 + row * rowSize;
            yield return new WindowsTcpListenerRecord(
                new IPAddress(table.AsSpan(offset + 4, 4)),
                BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(offset + 8, 2)),
                BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset + 20, 4)));
        }
    }

    /// <summary>
    /// MIB_TCP6TABLE_OWNER_PID: a DWORD count, then 56-byte rows (local address, scope id, local
    /// port, remote address, remote scope id, remote port, state, pid).
    /// </summary>
    internal static IEnumerable<WindowsTcpListenerRecord> ParseIPv6Table(byte[] table)
    {
        const int rowSize = 56;
        var count = table.Length < 4 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(table);
        for (var row = 0; row < count && 4 + (row + 1) * rowSize <= table.Length; row++)
        {
            var offset = 4 + row * rowSize;
            yield return new WindowsTcpListenerRecord(
                new IPAddress(table.AsSpan(offset, 16)),
                BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(offset + 20, 2)),
                BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset + 52, 4)));
        }
    }

    private static byte[] ReadTable(int addressFamily)
    {
        var size = 0;
        // The table can grow between the size query and the read, so retry while it does.
        while (true)
        {
            var buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                var error = GetExtendedTcpTable(buffer, ref size, false, addressFamily, TcpTableOwnerPidListener, 0);
                if (error == ErrorInsufficientBuffer)
                {
                    continue;
                }

                if (error != 0)
                {
                    throw new Win32Exception((int)error);
                }

                var table = new byte[size];
                Marshal.Copy(buffer, table, 0, size);
                return table;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr tcpTable,
        ref int size,
        bool order,
        int addressFamily,
        int tableClass,
        uint reserved);
}
