/*
 * Tells whether the process at the other end of a loopback TCP client has the given ID, using the
 * Windows IPv4 TCP table with owning process IDs: Matches sizes, fills and scans that table in
 * unmanaged memory and frees it in the finally block.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;

namespace ServerLauncher;

internal static class LocalConnectionOwner
{
    public static bool Matches(TcpClient client, int processId)
    {
        if (processId <= 0
            || client.Client.LocalEndPoint is not IPEndPoint local
            || client.Client.RemoteEndPoint is not IPEndPoint remote
            || !remote.Address.Equals(IPAddress.Loopback))
            return false;
        var size = 0;
        // The first call, with no buffer, must fail with 122 (buffer too small) and report the
        // needed size; sizes outside 4 bytes to 16 MiB are refused.
        if (GetExtendedTcpTable(0, ref size, false, 2, 5, 0) != 122
            || size is < 4 or > 16 * 1024 * 1024)
            return false;
        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, 2, 5, 0) != 0)
                return false;
            var rows = Marshal.ReadInt32(table);
            if (rows < 0 || rows > (size - 4) / 24)
                return false;
            for (var index = 0; index < rows; index++)
            {
                var row = table + 4 + index * 24;
                // Row ports are read crosswise: the peer's local port must equal our remote port
                // and the peer's remote port our local port, with the owning process ID at offset
                // 20.
                if (Marshal.ReadInt32(row, 4) == 0x0100007F
                    && Marshal.ReadInt32(row, 12) == 0x0100007F
                    && Port(Marshal.ReadInt32(row, 8)) == remote.Port
                    && Port(Marshal.ReadInt32(row, 16)) == local.Port
                    && Marshal.ReadInt32(row, 20) == processId)
                    return true;
            }
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    private static int Port(int value) => ((value & 0xff) << 8) | ((value >> 8) & 0xff);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        nint table,
        ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        int family,
        int tableClass,
        uint reserved);
}
