using Microsoft.Extensions.Hosting;
using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;
using Garsator.Core.Updates;
using Garsator.Core.Watchdog;
using TelbeLix.Drivers;
using TelbeLix.Net;
using TelbeLix.Watchdog;

namespace TelbeLix;

/// <summary>
/// The service's tunnel: the one <see cref="ITunnelControl"/> every pipe session drives, and the
/// hosted service that clears what a crash left, watches the machine's routes and takes the
/// tunnel down when the service stops. One connect or disconnect at a time; a connection with a
/// usable failover is watched by a <see cref="TunnelWatchdog"/>.
/// </summary>
internal sealed class TunnelController : IHostedService, ITunnelControl
{
    private readonly SemaphoreSlim one = new(1, 1);
    private readonly object gate = new();
    private readonly Updater updater = new(new Uri(UpdateFeed.FeedUrl));
    private ITunnelDriver? live;
    private TunnelWatchdog? watchdog;
    private WorkerApi? api;
    private IDisposable? routeWatch;
    private NetPath? path;
    private TunnelState state = TunnelState.Disconnected;

    public TunnelState State => state;
    public event Action<TunnelState>? Changed;

    public async Task StartAsync(CancellationToken cancel)
    {
        await WireGuardDriver.CleanUpAfterCrash().ConfigureAwait(false);
        await XrayDriver.CleanUpAfterCrash().ConfigureAwait(false);
        await ProxyDriver.CleanUpAfterCrash().ConfigureAwait(false);
        await AmneziaWgDriver.CleanUpAfterCrash().ConfigureAwait(false);
        await LegacyCleanup.RunPendingAsync().ConfigureAwait(false);
        path = NetConfig.PhysicalPath();
        routeWatch = NetConfig.WatchRoutes(() => _ = RoutesChanged());
    }

    public async Task StopAsync(CancellationToken cancel)
    {
        routeWatch?.Dispose();
        await one.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { await Disconnect(ConnectionReport.Ends.ServiceStop).ConfigureAwait(false); }
        finally { one.Release(); }
    }

    /// <summary>Null once the tunnel is up, else why not.</summary>
    public async Task<string> ConnectAsync(ConnectRequest request, CancellationToken cancel)
    {
        await one.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            await StopLive(ConnectionReport.Ends.Replaced).ConfigureAwait(false);
            var protocol = request.Protocol.ToWire();
            ITunnelDriver driver = request.Protocol switch
            {
                VpnProtocol.WireGuard => new WireGuardDriver(),
                VpnProtocol.V2Ray => new XrayDriver(),
                VpnProtocol.AmneziaWG => new AmneziaWgDriver(),
                _ => new ProxyDriver(request.Protocol),
            };
            Set(new TunnelState(TunnelStatus.Connecting, request.DestinationId, Protocol: protocol));
            string node;
            try { node = await driver.StartAsync(request, cancel).ConfigureAwait(false); }
            // Whatever stopped the start is the answer the app gets, so no connect is left hanging.
            catch (Exception e)
            {
                Machine.Log($"[tunnel] {protocol} did not start: {e.Message}");
                await StopQuietly(driver).ConfigureAwait(false);
                Set(TunnelState.Disconnected with { DestinationId = request.DestinationId, Error = e.Message });
                return e.Message;
            }
            live = driver;
            driver.Died += reason => _ = End(driver, ConnectionReport.Ends.EngineFailed, reason);
            Set(new TunnelState(TunnelStatus.Connected, request.DestinationId, null, node, protocol));
            Watch(driver, request);
            return null!;
        }
        finally { one.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken cancel)
    {
        await one.WaitAsync(cancel).ConfigureAwait(false);
        try { await Disconnect(ConnectionReport.Ends.User).ConfigureAwait(false); }
        finally { one.Release(); }
    }

    /// <summary>Null once the update is in and the shell started again, else why not. The tunnel that
    /// was up goes down before the installer runs, and the shell is asked to reconnect it.</summary>
    public async Task<string> UpdateAsync(Version version, CancellationToken cancel)
    {
        var (error, installer) = await updater.FetchAsync(version, cancel).ConfigureAwait(false);
        if (installer is null) return error!;
        string? reconnect;
        await one.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            reconnect = live is null ? null : state.Protocol;
            await Disconnect(ConnectionReport.Ends.ServiceStop).ConfigureAwait(false);
        }
        finally { one.Release(); }
        return (await Updater.RunAsync(installer, reconnect).ConfigureAwait(false))!;
    }

    /// <summary>Through disconnecting to disconnected; called holding the turn.</summary>
    private async Task Disconnect(string endReason)
    {
        if (live is not null)
        {
            Set(state with { Status = TunnelStatus.Disconnecting });
            await StopLive(endReason).ConfigureAwait(false);
        }
        if (state.Status != TunnelStatus.Disconnected || state.Error is not null)
            Set(TunnelState.Disconnected);
    }

    /// <summary>A tunnel that ended by itself (its engine, or the watchdog giving up), unless it was already replaced.</summary>
    private async Task End(object owner, string endReason, string why)
    {
        await one.WaitAsync().ConfigureAwait(false);
        try
        {
            if (owner != live && owner != watchdog) return;
            Machine.Log($"[tunnel] ended: {why}");
            var destination = state.DestinationId;
            await StopLive(endReason).ConfigureAwait(false);
            Set(TunnelState.Disconnected with { DestinationId = destination, Error = why });
        }
        finally { one.Release(); }
    }

    /// <summary>The watchdog stopped and its report sent, then the driver stopped.</summary>
    private async Task StopLive(string endReason)
    {
        var driver = live;
        live = null;
        if (watchdog is { } dog)
        {
            dog.Stop();
            api!.Report(dog.Report, endReason);
            watchdog = null;
            api = null;
        }
        if (driver is not null) await StopQuietly(driver).ConfigureAwait(false);
    }

    private static async Task StopQuietly(ITunnelDriver driver)
    {
        try { await driver.StopAsync().ConfigureAwait(false); }
        catch (Exception e) { Machine.Log($"[tunnel] stop: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>A watchdog for a connection with a usable failover whose driver can be watched.</summary>
    private void Watch(ITunnelDriver driver, ConnectRequest request)
    {
        if (FailoverConfig.From(request.Failover) is not { } config) return;
        var worker = new WorkerApi(config, () => driver.Network);
        IWatchdogDriver? steer = driver switch
        {
            ProxyDriver proxy => new ProxyWatchdogDriver(worker, proxy.RestartOnNewNetworkAsync,
                async (next, cancel) => Moved(await proxy.SwapNodeAsync(next.Credentials, cancel).ConfigureAwait(false))),
            WireGuardDriver wireGuard => new ProxyWatchdogDriver(worker, null,
                async (next, cancel) => Moved(await wireGuard.SwapNodeAsync(next.Credentials, cancel).ConfigureAwait(false))),
            AmneziaWgDriver amnezia => new AmneziaWgWatchdogDriver(worker, async (next, cancel) =>
            {
                await amnezia.SwapNodeAsync(next.Credentials, cancel).ConfigureAwait(false);
                var peer = HandshakeRecipes.AmneziaWg(next.Credentials);
                Moved($"{peer.Host}:{peer.Port}");
            }),
            _ => null,
        };
        if (steer is null) return;
        TunnelWatchdog? dog = null;
        dog = new TunnelWatchdog(steer, worker, new WatchdogEnvironment
        {
            NetworkAvailable = () => NetConfig.PhysicalPath() is not null,
            Publish = status => Fold(dog!, status),
            Disconnect = why => _ = End(dog!, ConnectionReport.Ends.GaveUp, why),
            Log = Machine.Log,
        }, request.ServerAddress, request.ServerName);
        // Read afresh: the network may have changed while no tunnel was up.
        path = NetConfig.PhysicalPath();
        dog.Report.Net(NetConfig.Kind(path));
        (watchdog, api) = (dog, worker);
        dog.Start();
    }

    /// <summary>The watchdog's status, folded into the tunnel's state.</summary>
    private void Fold(TunnelWatchdog dog, WatchdogStatus status)
    {
        lock (gate)
        {
            if (dog != watchdog || state.Status != TunnelStatus.Connected) return;
            Set(state with
            {
                Health = WatchdogStatus.Wire(status.State), Failovers = status.Failovers, Degraded = status.Degraded,
                Offline = status.Offline, NetworkBlamed = status.NetworkBlamed,
            });
        }
    }

    /// <summary>The node a failover moved the tunnel to.</summary>
    private void Moved(string node)
    {
        lock (gate) Set(state with { NodeAddress = node });
    }

    /// <summary>Passes a route change to the live driver, and to its watchdog where the physical path itself changed.</summary>
    private async Task RoutesChanged()
    {
        if (live is not { } driver) return;
        try { await driver.NetworkChangedAsync().ConfigureAwait(false); }
        catch (Exception e) when (e is TunnelException or IOException) { Machine.Log($"[tunnel] route change: {e.Message}"); }
        var current = NetConfig.PhysicalPath();
        if (current == path) return;
        path = current;
        if (watchdog is not { } dog) return;
        dog.Report.Net(NetConfig.Kind(current));
        await dog.NetworkChangedAsync().ConfigureAwait(false);
    }

    private void Set(TunnelState next)
    {
        lock (gate) state = next;
        Changed?.Invoke(next);
    }
}
