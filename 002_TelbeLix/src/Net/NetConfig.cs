using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Garsator.Core.Tunnel;
using TelbeLix.Drivers;

namespace TelbeLix.Net;

/// The machine's default route (the physical path under the tunnel) and the host routes that keep the protocol off it, with the DNS settings and firewall
/// rules that go with the tunnel.
internal static class NetConfig
{
    public const string BlockIpv6Rule = "GARSATOR_BLOCK_IPV6";
    public const string BlockDnsRule = "GARSATOR_BLOCK_DNS";
    public const string BlockDnsRuleNext = "GARSATOR_BLOCK_DNS_2";

    private const ushort AfInet = 2;
    private const int InsufficientBuffer = 122;

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPFORWARDROW
    {
        public uint dwForwardDest, dwForwardMask, dwForwardPolicy, dwForwardNextHop, dwForwardIfIndex, dwForwardType, dwForwardProto, dwForwardAge, dwForwardNextHopAS;
        public uint dwForwardMetric1, dwForwardMetric2, dwForwardMetric3, dwForwardMetric4, dwForwardMetric5;
    }

    [DllImport("iphlpapi.dll")] private static extern int GetBestRoute(uint destAddr, uint sourceAddr, out MIB_IPFORWARDROW bestRoute);
    [DllImport("iphlpapi.dll")] private static extern int NotifyRouteChange2(ushort family, RouteChanged callback, IntPtr context, [MarshalAs(UnmanagedType.U1)] bool initialNotification, out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RouteChanged(IntPtr context, IntPtr row, int type);
    [DllImport("iphlpapi.dll")] private static extern int CancelMibChangeNotify2(IntPtr handle);
    [DllImport("iphlpapi.dll")] private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)] private static extern int ConvertInterfaceAliasToLuid(string alias, out ulong luid);
    [DllImport("iphlpapi.dll")] private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

    /// The routing program. Always the full path: no other.
    private static string Netsh => Machine.System32("netsh.exe");

    /// The way there: what the OS itself would pick, as IP Helper answers it.
    public static (IPAddress Gateway, int IfIndex) BestRoute(IPAddress destination)
    {
        var error = GetBestRoute(BitConverter.ToUInt32(destination.GetAddressBytes()), 0, out var row);
        if (error != 0)
        {
            throw new TunnelRouteException($"no route to {destination} (error {error})");
        }

        return (new IPAddress(row.dwForwardNextHop),
                (int)row.dwForwardIfIndex); // the row carries what is true on that network; hardcoded interface indexes are always wrong somewhere
    }

    /// The adapter that carries the machine's default route outside the tunnel, with its gateway and its own IPv4 address; null when there is none.
    public static NetPath? PhysicalPath()
    {
        // The tunnel's own adapters, under each name they go by
        var tunnelAdapters = new[] { HevTunnel.AdapterName, WireGuardDriver.TunnelName, AmneziaWgDriver.TunnelName }.Select(AdapterIndex).OfType<int>().ToHashSet();
        MIB_IPFORWARDROW? best = null;
        foreach (var row in ForwardTable()) // the default route with the lowest metric outside the tunnel
        {
            if (row.dwForwardDest == 0 && row.dwForwardMask == 0 && !tunnelAdapters.Contains((int)row.dwForwardIfIndex) && (best is null || row.dwForwardMetric1 < best.Value.dwForwardMetric1))
            {
                best = row;
            }
        }

        // With no default route outside the tunnel there is no physical path at all.
        if (best is not { } path)
        {
            return null;
        }

        var interf = (int)path.dwForwardIfIndex;
        // Local may be null when the adapter carries no IPv4 address, even though a default route
        // uses it.
        return new NetPath(interf, new IPAddress(path.dwForwardNextHop), IPv4Of(interf));
    }

    /// <summary>
    /// Everything the routing table holds, as <see cref="NetRoute"/>. Rows that make no route are left out.
    /// </summary>
    public static List<NetRoute> Ipv4Routes()
    {
        var routes = new List<NetRoute>();
        foreach (var row in ForwardTable())
        {
            // FromForwardRow decides which rows count as routes; a null result drops the row.
            if (NetRoute.FromForwardRow(row.dwForwardDest, row.dwForwardMask, row.dwForwardIfIndex, row.dwForwardNextHop, row.dwForwardType) is { } route)
            {
                routes.Add(route);
            }
        }

        return routes;
    }

    /// Every IPv4 address the machine has right now, on whatever adapter. IPv6 is left out.
    public static List<IPAddress> OwnIPv4()
    {
        try
        {
            // One adapter failing to report throws for the whole list, and then the list comes
            // back empty, not partial.
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    /// All rows of the IPv4 route table, one pass.
    private static List<MIB_IPFORWARDROW> ForwardTable()
    {
        var size = 0;
        // Given a null buffer, the call fails on purpose and only writes the size it needs.
        GetIpForwardTable(IntPtr.Zero, ref size, false); // how much there is is asked first
        var table = Marshal.AllocHGlobal(size);
        try
        {
            var error = GetIpForwardTable(table, ref size, false);
            // Only one retry is made. If the table grows again, the result is the empty list, the
            // same as any other error.
            if (error == InsufficientBuffer) // larger since the first call: again with the size it said at the end
            {
                table = Marshal.ReAllocHGlobal(table, size);
                error = GetIpForwardTable(table, ref size, false);
            }
            if (error != 0)
            {
                // An empty table and a failed read look the same to callers. PhysicalPath then
                // answers null.
                return [];
            }

            // The buffer starts with the row count as a 32-bit value, then the rows packed from
            // offset 4. For example, row 2 sits at 4 + 2 * rowSize.
            var count = Marshal.ReadInt32(table);
            var rowSize = Marshal.SizeOf<MIB_IPFORWARDROW>();
            return Enumerable.Range(0, count)
                             .Select(i => Marshal.PtrToStructure<MIB_IPFORWARDROW>(table + 4 + i * rowSize)).ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    /// The address a given adapter has in IPv4, null when the adapter carries none. An adapter missing here is one the OS does not carry.
    public static IPAddress? IPv4Of(int ifIndex)
    {
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var props = n.GetIPProperties();
                // Adapters without IPv4 give a null index, which never equals ifIndex, so they are
                // skipped.
                if (props.GetIPv4Properties()?.Index != ifIndex)
                {
                    continue;
                }
                // When an adapter has several IPv4 addresses, only the first one listed is taken.
                return props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
            }
            catch (NetworkInformationException)
            {
                continue;
            }
        }

        return null;
    }

    /// What kind of connection the path leaves on, by the OS's own type for that adapter: wifi, wired, cellular or other; null without a path.
    public static string? Kind(NetPath? path)
    {
        if (path is null)
        {
            return null;
        }

        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                // Same matching by IPv4 index as IPv4Of; an adapter that throws is skipped, not
                // fatal.
                if (n.GetIPProperties().GetIPv4Properties()?.Index != path.IfIndex)
                {
                    continue;
                }
                return n.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => "wifi",
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "wired",
                    NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                    _ => "other",
                };
            }
            catch (NetworkInformationException)
            {
                continue;
            }
        }

        // A path whose adapter is no longer listed still counts as "other", not null.
        return "other";
    }

    /// Interface index for a given friendly name, as ip_helper needs it; null when the adapter is not up.
    public static int? AdapterIndex(string name)
    {
        try
        {
            var n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            // An adapter that exists but is down counts as absent, so PhysicalPath will not
            // exclude it.
            if (n is not { OperationalStatus: OperationalStatus.Up })
            {
                return null;
            }
        }
        catch (NetworkInformationException)
        {
            return null;
        }

        // From the friendly name the adapter has.
        if (ConvertInterfaceAliasToLuid(name, out var luid) != 0)
        {
            return null;
        }

        if (ConvertInterfaceLuidToIndex(ref luid, out var index) != 0)
        {
            return null;
        }

        return (int)index;
    }

    /// Calls back on every change the OS makes to its IPv4 route table (an adapter connected or gone, a new address). Whoever wants to carry the machine on decides what that change means.
    public static IDisposable? WatchRoutes(Action changed)
    {
        RouteChanged callback = (_, _, _) => changed();
        var error = NotifyRouteChange2(AfInet, callback, IntPtr.Zero, false, out var handle);
        if (error != 0)
        {
            Machine.Log($"[local] route changes not watched (error {error})"); // it is said so that when it happens it can be seen
            return null;
        }
        return new RouteWatch(handle, callback); // the delegate is kept with the handle, or its collector may take callback method and all while it still runs
    }

    private sealed class RouteWatch(IntPtr handle, RouteChanged callback) : IDisposable
    {
        /// <summary>
        /// KeepAlive after the cancel keeps the delegate reachable until the OS has stopped calling
        /// it.
        /// </summary>
        public void Dispose() { CancelMibChangeNotify2(handle); GC.KeepAlive(callback); }
    }

    /// A host route for one single address through a given adapter; when that is not the answer, it says so rather than nothing: a route not set is a path not tried.
    public static Task AddHostRoute(IPAddress host, IPAddress nextHop, int ifIndex) => AddOrKeep(new NetRoute(new IPNetwork(host, 32), ifIndex, nextHop), must: true);

    /// A route that may be refused without anything standing on it, unless <paramref name="must"/> says otherwise.
    public static Task AddRoute(NetRoute r, bool must) => AddOrKeep(r, must);

    /// The route through netsh; one that is already in the table is kept and set to metric 1, any other refusal throws when the route is a must and is logged otherwise.
    private static async Task AddOrKeep(NetRoute r, bool must)
    {
        // The same prefix, interface and next hop identify the route for add and set alike, so
        // both act on one row.
        var route = new[] { $"prefix={r.Prefix}", $"interface={r.IfIndex}", $"nexthop={r.NextHop}" };
        var (code, output) = await Machine.Run(Netsh, ["interface", "ipv4", "add", "route", .. route, "metric=1", "store=active"]).ConfigureAwait(false); // metric 1: above the physical routes; active: not kept over a restart
        if (code == 0)
        {
            return;
        }

        // The table is read again only after a refusal, so a route added meanwhile by someone else
        // also counts as already there.
        if (LocalNetwork.AlreadyThere(Ipv4Routes(), r)) // by what the whole table says
        {
            var (codeSet, outputSet) = await Machine.Run(Netsh, ["interface", "ipv4", "set", "route", .. route, "metric=1", "store=active"]).ConfigureAwait(false);
            // When setting the metric fails, the route is still kept and the call does not throw,
            // even when must is set.
            Machine.Log($"[net] {r.Prefix} on if {r.IfIndex} was there already: kept{(codeSet == 0 ? ", metric 1" : " as it is (" + outputSet + ")")}");
            return;
        }
        var failure = "interface ipv4 add route failed: " + output;
        if (must)
        {
            // A must route that is neither added nor present stops the caller. An optional one
            // only leaves a log line.
            throw new TunnelRouteException(failure);
        }
        Machine.Log($"[sys] {failure} ({r.Prefix} on if {r.IfIndex} via {r.NextHop})");
    }

    /// Deletes a route; gone without a message if already.
    public static Task DeleteRoute(NetRoute r) => Machine.Try(Netsh, ["interface", "ipv4", "delete", "route", $"prefix={r.Prefix}", $"interface={r.IfIndex}", $"nexthop={r.NextHop}", "store=active"]);

    /// Deletes the route for one single address through a given adapter; deletable or gone, it can be called at any time and does not check.
    public static Task DeleteHostRoute(IPAddress host, int ifIndex) => Machine.Try(Netsh, ["interface", "ipv4", "delete", "route", $"prefix={host}/32", $"interface={ifIndex}", "store=active"]);

    /// Everything through the tunnel: the two halves of the address space, which beat the own default route without replacing it.
    public static Task RouteEverythingThrough(int tunnelIf) => Task.WhenAll(new[] { "0.0.0.0/1", "128.0.0.0/1" }.Select(half => AddOrKeep(new NetRoute(IPNetwork.Parse(half), tunnelIf, IPAddress.Any), must: true)));

    /// What RouteEverythingThrough added, deleted again, and the tunnel adapter's DNS servers and metric put back.
    public static async Task StopRoutingThrough(int tunnelIf)
    {
        await Task.WhenAll(new[] { "0.0.0.0/1", "128.0.0.0/1" }.Select(half => Machine.Try(Netsh, ["interface", "ipv4", "delete", "route", $"prefix={half}", $"interface={tunnelIf}", "nexthop=0.0.0.0", "store=active"]))).ConfigureAwait(false);
        // the adapter's DNS servers removed and its metric returned to automatic
        await Task.WhenAll(
            Machine.Try(Netsh, ["interface", "ipv4", "delete", "dnsservers", $"name={tunnelIf}", "address=all", "validate=no"]),
            Machine.Try(Netsh, ["interface", "ipv4", "set", "interface", $"interface={tunnelIf}", "metric=automatic"])).ConfigureAwait(false);
    }

    /// DNS over the tunnel too, by the adapter that carries it, in the order the node says; the adapter's metric is set to 1 first.
    public static async Task UseTunnelDns(int tunnelIf, IReadOnlyList<string> servers)
    {
        // Metric 1 ranks the tunnel adapter first, so its DNS servers are preferred over the
        // physical adapter's. An empty server list throws at servers[0] after the metric is
        // already set.
        await Must(Netsh, ["interface", "ipv4", "set", "interface", $"interface={tunnelIf}", "metric=1"]).ConfigureAwait(false);
        // "set" replaces any list the adapter had with the first server alone, so old entries
        // cannot stay ahead of it.
        await Must(Netsh, ["interface", "ipv4", "set", "dnsservers", $"name={tunnelIf}", "source=static", $"address={servers[0]}", "register=none", "validate=no"]).ConfigureAwait(false);
        // The rest, in the order given
        for (var i = 1; i < servers.Count; i++)
        {
            // netsh indexes start at 1 and the first server already holds 1. For example,
            // servers[1] goes in at index 2 and servers[2] at index 3.
            await Must(Netsh, ["interface", "ipv4", "add", "dnsservers", $"name={tunnelIf}", $"address={servers[i]}", $"index={i + 1}", "validate=no"]).ConfigureAwait(false);
        }
    }

    /// The firewall rules: block IPv6 and DNS except to the node.
    public static Task BlockLeaks(IPAddress? nodeOn53, bool allowDevices) => Task.WhenAll(
        Must(Netsh, ["advfirewall", "firewall", "add", "rule", $"name={BlockIpv6Rule}", "dir=out", "action=block", "protocol=any", $"remoteip={LocalNetwork.Ipv6Blocked(allowDevices)}", "enable=yes"]),
        BlockDns(BlockDnsRule, nodeOn53));

    /// The DNS block under a given rule name, for UDP and TCP on port 53; with a node, the DNS client service is blocked from it too.
    private static Task BlockDns(string name, IPAddress? nodeOn53)
    {
        // Without a node, nothing is exempt from the port-53 block.
        var ranges = LocalNetwork.DnsBlocked(nodeOn53 is null ? [] : [nodeOn53]);
        return Task.WhenAll(new[] { "UDP", "TCP" }.SelectMany(proto => new[]
        {
            Must(Netsh, ["advfirewall", "firewall", "add", "rule", $"name={name}", "dir=out", "action=block", $"protocol={proto}", "remoteport=53", $"remoteip={ranges}", "enable=yes"]),
            nodeOn53 is null ? Task.CompletedTask : Must(Netsh, ["advfirewall", "firewall", "add", "rule", $"name={name}", "dir=out", "action=block", $"protocol={proto}", "remoteport=53", $"remoteip={nodeOn53}", "service=dnscache", "enable=yes"]),
        }));
    }

    /// New rule under the other owned name, same content, then the old one gone: the block is never off; it returns the name now in use.
    public static async Task<string> ReblockDns(string current, IPAddress? nodeOn53)
    {
        // The two names alternate, so the new rule never shares a name with the one still in
        // force.
        var next = current == BlockDnsRule ? BlockDnsRuleNext : BlockDnsRule;
        try
        {
            await BlockDns(next, nodeOn53).ConfigureAwait(false);
        }
        catch
        {
            // The delete's outcome is not checked, so the original error is what propagates.
            await Machine.Run(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={next}"]).ConfigureAwait(false); // a half-added rule must not be taken as next round's old rule
            throw; // the old rule stays
        }
        // If this delete fails, both rules stay in force; RemoveLeakBlocks deletes both names
        // anyway.
        await Machine.Run(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={current}"]).ConfigureAwait(false); // the new rule is already in by now; the next round switches again
        return next;
    }

    /// The leak blocks added above, under every name they may carry.
    public static Task RemoveLeakBlocks() => Task.WhenAll(
        Machine.Run(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={BlockIpv6Rule}"]),
        Machine.Run(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={BlockDnsRule}"]),
        Machine.Run(Netsh, ["advfirewall", "firewall", "delete", "rule", $"name={BlockDnsRuleNext}"]));

    private static async Task Must(string exe, params string[] args)
    {
        var (code, output) = await Machine.Run(exe, args).ConfigureAwait(false);
        if (code != 0)
        {
            // The first four arguments are enough to name the command, for example "interface ipv4
            // set interface".
            throw new TunnelRouteException(string.Join(' ', args.Take(4)) + " failed: " + output);
        }
    }
}
