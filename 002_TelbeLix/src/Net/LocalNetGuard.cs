using System.Net;
using Garsator.Core.Tunnel;

namespace TelbeLix.Net;

/// <summary>
/// Keeps the routes that are more specific than the tunnel's two halves from leaking past it:
/// each is covered on the tunnel adapter, and with local network sharing the exempt networks
/// those routes hold are kept on their own interface (<see cref="LocalNetwork.Guard"/>).
/// </summary>
internal sealed class LocalNetGuard
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly List<NetRoute> added = [];

    /// <param name="present">At the tunnel's start a refused route stops it; on a later route change it is only logged.</param>
    public async Task ApplyAsync(int tunnelIf, IPAddress? node, bool localNetwork, bool present)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var routes = NetConfig.Ipv4Routes();
            var onTunnel = routes.Where(r => r.IfIndex == tunnelIf).Select(r => r.Prefix).ToList();
            // The node's host route and the machine's own addresses stay where they are.
            List<IPAddress> spare = [.. NetConfig.OwnIPv4(), .. node is null ? [] : new[] { node }];
            // The tunnel's own routes hold every exempt network; only the routes off it are guarded.
            var (cover, freed) = LocalNetwork.Guard(routes.Where(r => r.IfIndex != tunnelIf), onTunnel, spare, localNetwork);
            List<NetRoute> wanted = [.. cover.Select(p => new NetRoute(p, tunnelIf, IPAddress.Any)), .. freed];
            foreach (var stale in added.Except(wanted).ToList())
            {
                await NetConfig.DeleteRoute(stale).ConfigureAwait(false);
                added.Remove(stale);
            }
            foreach (var route in wanted.Except(added).ToList())
            {
                if (LocalNetwork.AlreadyThere(routes, route)) continue;
                await NetConfig.AddRoute(route, must: present).ConfigureAwait(false);
                added.Add(route);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>Deletes every route this guard added.</summary>
    public async Task RemoveAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.WhenAll(added.Select(NetConfig.DeleteRoute)).ConfigureAwait(false);
            added.Clear();
        }
        finally { gate.Release(); }
    }
}
