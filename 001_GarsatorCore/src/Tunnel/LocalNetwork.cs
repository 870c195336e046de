using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Garsator.Core.Credentials;

namespace Garsator.Core.Tunnel;

/// <summary>
/// What the kill switch waves through while the tunnel holds.
/// </summary>
public static class LocalNetwork
{
    /// <summary>RFC 1918 plus link-local: a private 10/8 or 192.168/16 beside the tunnel is the home LAN.</summary>
    public static readonly IReadOnlyList<IPNetwork> PrivateIPv4 =
    [
        IPNetwork.Parse("10.0.0.0/8"), IPNetwork.Parse("172.16.0.0/12"),
        IPNetwork.Parse("192.168.0.0/16"), IPNetwork.Parse("169.254.0.0/16"),
    ];

    /// <summary>The private networks plus local discovery: mDNS (printers, casting), SSDP/UPnP and IPv6
    /// link-local unicast and multicast.</summary>
    public static readonly IReadOnlyList<IPNetwork> Exempt =
    [
        .. PrivateIPv4,
        IPNetwork.Parse("224.0.0.251/32"), // mDNS: printers, AirPlay, casting
        IPNetwork.Parse("239.255.255.250/32"), // SSDP/UPnP: NAS discovery
        IPNetwork.Parse("fe80::/10"), IPNetwork.Parse("ff02::/16"), // link-local unicast and multicast
    ];

    /// <summary>The IPv4 routes to cover, bar the default route, broadcast and spare host routes, networks already
    /// on the tunnel and those an exempt network holds; and each exempt network a route holds, to be kept on that
    /// route's interface and gateway. With allowDevices off nothing is exempt.</summary>
    public static (IReadOnlyList<IPNetwork> FreedCover, IReadOnlyList<NetRoute> Freed) Guard(
        IEnumerable<NetRoute> routes, IReadOnlyCollection<IPNetwork> onTunnel, IReadOnlyCollection<IPAddress> spare,
        bool allowDevices)
    {
        // With allowDevices off the exempt list is empty, so no route is skipped as exempt and
        // nothing is freed.
        IReadOnlyList<IPNetwork> exempt = allowDevices ? Exempt : [];
        var cover = new List<IPNetwork>();
        var freed = new List<NetRoute>();
        foreach (var route in routes)
        {
            var prefix = route.Prefix;
            // Only IPv4 routes count. The default route, the broadcast host route, spare host
            // routes and routes inside an exempt network are skipped.
            if (prefix.BaseAddress.AddressFamily != AddressFamily.InterNetwork || prefix.PrefixLength == 0 ||
                (prefix.PrefixLength == 32 && (prefix.BaseAddress.Equals(IPAddress.Broadcast) || spare.Contains(prefix.BaseAddress))) ||
                exempt.Any(e => Covers(e, prefix))) continue;
            // A prefix already on the tunnel or already listed is added once at most. Order
            // follows the first route that names it.
            if (!onTunnel.Contains(prefix) && !cover.Contains(prefix)) cover.Add(prefix);
            // Each exempt network that lies inside this route is kept on the route's interface and
            // gateway. Duplicates are dropped, so two routes on the same interface and gateway
            // free a network once.
            foreach (var device in exempt)
                if (Covers(prefix, device) && !freed.Contains(new NetRoute(device, route.IfIndex, route.NextHop)))
                    freed.Add(new NetRoute(device, route.IfIndex, route.NextHop));
        }
        return (cover, freed);
    }

    /// <summary>Whether the table already holds this exact route.</summary>
    public static bool AlreadyThere(IEnumerable<NetRoute> table, NetRoute wanted) => table.Contains(wanted);

    /// <summary>The address ranges DNS is blocked to, comma-separated: all but the tunnel's DNS servers, the given
    /// open addresses and the unspecified and loopback networks.</summary>
    public static string DnsBlocked(IEnumerable<IPAddress> open)
    {
        // The tunnel's DNS servers come first, then the caller's addresses. Both families are
        // mixed here and split by family below.
        var openAddresses = VpnCredentials.DnsServers.Select(IPAddress.Parse).Concat(open).ToList();
        var bad4 = (IPNetwork[])
            [.. new IPNetwork[] { IPNetwork.Parse("0.0.0.0/8"), IPNetwork.Parse("127.0.0.0/8") },
             .. openAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => new IPNetwork(a, 32))];
        // ::/127 covers both :: and ::1.
        var bad6 = (IPNetwork[])
            [IPNetwork.Parse("::/127"), // unspecified and loopback
             .. openAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Select(a => new IPNetwork(a, 128))];
        return string.Join(',', Gaps(bad4, 4).Concat(Gaps(bad6, 16)));
    }

    /// <summary>The IPv6 ranges to block, comma-separated: all but unspecified and loopback, and with allowDevices
    /// also all but the IPv6 link-local unicast and multicast networks.</summary>
    public static string Ipv6Blocked(bool allowDevices)
    {
        var rules = (IPNetwork[])
            [IPNetwork.Parse("::/127"), // unspecified and loopback
             .. allowDevices ? Exempt.Where(e => e.BaseAddress.AddressFamily == AddressFamily.InterNetworkV6) : []];
        return string.Join(',', Gaps(rules, 16));
    }

    /// <summary>Every range of the address space (4 or 16 bytes) that none of the given networks covers.</summary>
    private static IEnumerable<string> Gaps(IEnumerable<IPNetwork> holes, int bytes)
    {
        // Both families are worked in UInt128. For IPv4 the top is 2^32-1, so the shifts stay
        // within 32 bits.
        var max = bytes == 4 ? (UInt128)uint.MaxValue : UInt128.MaxValue;
        // A full-length prefix has no host bits. This special case keeps a /32 or /128 mapped to
        // zero.
        UInt128 HostBits(int prefix) => prefix == bytes * 8 ? (UInt128)0 : max >> prefix;

        UInt128 next = 0;
        // Holes are sorted by start address, so one pass with a running "next free" address finds
        // every gap, even when holes overlap.
        foreach (var (lo, hi) in holes.Select(h => (Number(h.BaseAddress), Number(h.BaseAddress) | HostBits(h.PrefixLength))).OrderBy(h => h.Item1))
        {
            // Everything from next up to just before this hole lies in no hole.
            if (lo > next) yield return Range(next, lo - 1, bytes);
            // A nested network ends before next and adds nothing.
            if (hi >= next)
            {
                // A hole reaching the top leaves no tail, and hi + 1 would overflow for IPv6.
                if (hi == max) yield break;
                next = hi + 1;
            }
        }
        yield return Range(next, max, bytes);
    }

    /// <summary>One range as the product spells it: 'a-b', or the bare address for a single one.</summary>
    private static string Range(UInt128 lo, UInt128 hi, int bytes) =>
        lo == hi ? $"{Address(lo, bytes)}" : $"{Address(lo, bytes)}-{Address(hi, bytes)}";

    /// <summary>
    /// The bytes are big-endian, so the first octet becomes the most significant.
    /// </summary>
    private static UInt128 Number(IPAddress a) => a.GetAddressBytes().Aggregate(UInt128.Zero, (n, b) => n << 8 | b);

    private static IPAddress Address(UInt128 n, int bytes) =>
        new(Enumerable.Range(0, bytes).Select(i => (byte)(n >> 8 * (bytes - 1 - i))).ToArray());

    /// <summary>Whether outer holds inner: same family, no longer a prefix.</summary>
    public static bool Covers(IPNetwork outer, IPNetwork inner) =>
        outer.BaseAddress.AddressFamily == inner.BaseAddress.AddressFamily &&
        outer.PrefixLength <= inner.PrefixLength && outer.Contains(inner.BaseAddress);
}
