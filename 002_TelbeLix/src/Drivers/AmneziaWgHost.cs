using System.Runtime.InteropServices;

namespace TelbeLix.Drivers;

/// <summary>
/// The other half of hosting the AmneziaWG tunnel: the service process that
/// runs it, through a p/invoke into the tunnel's own DLL.
/// </summary>
internal static class AmneziaWgHost
{
    [DllImport("amneziawg-tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool TunnelService(
        [MarshalAs(UnmanagedType.LPWStr)] string config,
        [MarshalAs(UnmanagedType.LPWStr)] string name);

    /// <returns>The tunnel service's result, or false for a config that is not one of ours.</returns>
    public static bool Run(string conf)
    {
        // A parameter, not a command: only a file directly in this
        // installation's AmneziaWG folder is one of ours.
        var full = Path.GetFullPath(conf);
        // The trailing separator keeps a sibling folder whose name starts with "amneziawg" from
        // passing the prefix check.
        var folder = Path.GetFullPath(Path.Combine(Machine.Folder, "amneziawg")) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ||
            !full.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
        { return false; }

        Watchdog.DirectRelay.Start();
        // Blocks until the tunnel ends.
        return TunnelService(File.ReadAllText(full), TelbeLix.Drivers.AmneziaWgDriver.TunnelName);
    }

}
