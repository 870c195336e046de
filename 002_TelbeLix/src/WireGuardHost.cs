/*
 * Runs a WireGuard tunnel in this process through tunnel.dll, accepting only a .conf file that
 * resolves inside the machine folder's wireguard subfolder, and starts DirectRelay first.
 */
using System.Runtime.InteropServices;
using TelbeLix.Watchdog;

namespace TelbeLix;

internal static class WireGuardHost
{
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool TunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    public static bool Run(string conf)
    {
        var full = Path.GetFullPath(conf);
        // The trailing separator keeps a sibling folder such as wireguard2 from passing the prefix
        // test.
        var folder = Path.GetFullPath(Path.Combine(Machine.Folder, "wireguard")) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !full.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
            return false;
        DirectRelay.Start();
        return TunnelService(full);
    }
}
