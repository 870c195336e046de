using System.Net;

namespace Garsator.Core.Tunnel;

/// <summary>One route as the guard sees it, family and platform aside. Shared by both providers.</summary>
public readonly record struct NetRoute(IPNetwork Prefix, int IfIndex, IPAddress NextHop)
{
    /// <summary>A route from a forwarding table row; null when destination and mask don't form a network.</summary>
    public static NetRoute? FromForwardRow(uint dest, uint mask, uint ifIndex, uint nextHop, uint type)
    {
        // The prefix length is the mask's set-bit count, so a non-contiguous mask gives the wrong
        // length. Route type 3 is taken as on-link, with no gateway.
        try
        {
            var network = new IPNetwork(new IPAddress(dest), System.Numerics.BitOperations.PopCount(mask));
            // The runtime clears host bits rather than refusing them: a destination with any set forms no network.
            if (!network.BaseAddress.Equals(new IPAddress(dest))) return null;
            return new NetRoute(network, (int)ifIndex, type == 3 ? IPAddress.Any : new IPAddress(nextHop));
        }
        catch (ArgumentException) { return null; }
    }
}
