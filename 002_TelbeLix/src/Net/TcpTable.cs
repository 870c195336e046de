/*
 * Finds which process owns a TCP listener on an IPv4 loopback port by reading the IP Helper table
 * of listeners with their owning PIDs. It asks for the buffer size first, fills the buffer with a
 * second call, then walks the rows and returns the PID of the first match.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace TelbeLix.Net;

/// IP helper’s view of TCP listeners: which process owns a given loopback port.
internal static class TcpTable
{
    private const int AfInet = 2;
    private const int TcpTableOwnerPidListener = 3;
    private const int ErrorInsufficientBuffer = 122;

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort; // network order, low 16 bits
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, int reserved);

    /// The PID listening on <c>loopback:port</c>, or none if nobody has it bound.
    public static int? LoopbackListenerPid(int port)
    {
        var size = 0;
        var error = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidListener, 0); // size query first
        // The size query is expected to fail with 122. Any other non-zero error ends the lookup
        // with null.
        if (error != ErrorInsufficientBuffer && error != 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            error = GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
            // If the table grows between the two calls, this call fails and the result is null.
            if (error != 0)
            {
                return null;
            }
            var count = Marshal.ReadInt32(buffer);
            var row = buffer + 4; // dwNumEntries, then the rows
            var rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
            for (var i = 0; i < count; i++, row += rowSize)
            {
                var r = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(row);
                // For example, port 8080 (0x1F90) is stored as bytes 1F 90. Read little-endian,
                // that is 0x901F, and the swap gives back 8080.
                var localPort = (ushort)IPAddress.NetworkToHostOrder((short)(r.dwLocalPort & 0xFFFF));
                if (localPort == port && IPAddress.IsLoopback(new IPAddress(r.dwLocalAddr)))
                {
                    return (int)r.dwOwningPid;
                }
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
