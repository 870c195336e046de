/*
 * Brings up a tunnel through a proxy. The node is resolved to a public IPv4 address, the engine
 * configs and a record of the node and interface are written to disk, and a host route sends the
 * node's traffic through the physical gateway. xray is launched inside a job, with hysteria
 * started ahead of it for Hysteria 2, and once hev reports the TUN adapter, all traffic and DNS
 * are routed through it. StartAsync must succeed before SwapNodeAsync or RestartOnNewNetworkAsync,
 * which throw otherwise and replace only the engines, keeping the job and adapter. StopAsync
 * undoes the routes, blocks and files.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;
using Garsator.Core.Xray;
using TelbeLix.Net;

namespace TelbeLix.Drivers;

/// <summary>A proxy engine behind a local SOCKS port: xray for VLESS and VMess, or hysteria
/// fronted by xray. hev reads from that port into a TUN adapter, which turns the proxy into a
/// tunnel, and the engines run inside one process job.</summary>
internal sealed partial class ProxyDriver : ITunnelDriver
{
    /// <summary>
    /// Chooses both the set of engines launched and the log tag.
    /// </summary>
    private readonly VpnProtocol kind;
    /// <summary>
    /// xray's local SOCKS listener, which hev reads from; LaunchEngines treats xray as up only once
    /// this port's loopback listener is the xray process.
    /// </summary>
    public const int SocksPort = 10808;
    /// <summary>
    /// Loopback port that hysteria listens on and the xray front dials; it stays 0 for plain xray
    /// plans.
    /// </summary>
    private int hysteriaPort;
    private ProcessJob? job;
    private Process? xray, hysteria;
    private IPAddress? node, gateway;
    /// <summary>
    /// A tunIf of 0 means the adapter is not up, which NetworkChangedAsync and StopAsync test
    /// before touching it.
    /// </summary>
    private int nodePort, realIf, tunIf;
    /// <summary>
    /// Set first by StopAsync and read by the exit and death handlers, so engines ended by the stop
    /// are not reported through Died.
    /// </summary>
    private volatile bool stopping;
    /// <summary>Whether the node listens on port 53, so the DNS block has to let its traffic
    /// through.</summary>
    private bool nodeOn53;
    /// <summary>
    /// Holds whatever ReblockDns last returned, so the next reblock knows which rule it replaces.
    /// </summary>
    private string dnsRule;
    private readonly LocalNetGuard guard;
    private bool localNetwork;

    public ProxyDriver(VpnProtocol kind)
    {
        this.kind = kind;
        dnsRule = NetConfig.BlockDnsRule;
        guard = new LocalNetGuard();
    }

    public VpnProtocol Kind => kind;
    public string? Network { get; private set; }
    private static string Folder => Machine.Sub("proxy");
    private static string ActiveFile => Path.Combine(Folder, "active.json");
    private static string KindFile => Path.Combine(Folder, "kind");
    private static string XrayConfig => Path.Combine(Folder, "xray.json");
    private static string HysteriaConfig => Path.Combine(Folder, "hysteria.json");
    private string Tag => kind == VpnProtocol.Hysteria2 ? "hysteria 2" : "xray";
    private bool Hysteria => kind == VpnProtocol.Hysteria2;

    public event Action<string>? Died;

    /// <summary>The node's dial target and the two configs, built before anything is left
    /// running; the host name is resolved once and to IPv4.</summary>
    private async Task<(IPAddress Node, int Port, string XrayJson, string? HysteriaJson, int HysteriaPort)> Plan(
        JsonObject credentials, CancellationToken cancel)
    {
        var indented = new JsonSerializerOptions { WriteIndented = true };
        if (Hysteria)
        {
            var hysteriaNode = HandshakeRecipes.Hysteria(credentials);
            var ip = await Resolve(hysteriaNode.Host, cancel).ConfigureAwait(false);
            // The same port goes into both configs: hysteria listens on it and the xray front
            // forwards SocksPort to it.
            var loopbackPort = HandshakeConfigs.FreeLoopbackPort();
            // The dial target pairs the resolved address with the node's own port, so the engines
            // never resolve the host again.
            return (ip, hysteriaNode.Port,
                HandshakeConfigs.HysteriaFront(SocksPort, loopbackPort).ToJsonString(indented),
                HandshakeConfigs.Hysteria(hysteriaNode, ip, loopbackPort).ToJsonString(indented),
                loopbackPort);
        }
        var xrayNode = HandshakeRecipes.Xray(credentials);
        var address = await Resolve(xrayNode.Host, cancel).ConfigureAwait(false);
        // A null hysteria config and port 0 mark an xray-only plan; WriteConfigs then skips the
        // hysteria file.
        return (address, xrayNode.Port, HandshakeConfigs.Xray(xrayNode, address, SocksPort).ToJsonString(indented), null, 0);
    }

    /// <summary>This machine's resolver with a three-second deadline; a host that does not
    /// answer means no tunnel. Only a public IPv4 address is good, a literal that was loopback
    /// or private is refused like any other answer.</summary>
    private async Task<IPAddress> Resolve(string host, CancellationToken cancel)
    {
        // A literal address skips the lookup but still has to pass the public-IPv4 check below.
        if (!IPAddress.TryParse(host, out var ip))
        {
            // The linked source ends the lookup either on the caller's cancellation or after three
            // seconds, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                var candidates = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cts.Token)
                    .ConfigureAwait(false);
                // An empty answer leaves ip null, which is then reported as an unknown address.
                ip = candidates.FirstOrDefault();
            }
            catch (SocketException) { }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
            if (ip == null) throw new TunnelException($"{Tag}: could not find the server's address");
        }
        if (!HandshakeRecipes.IsPublicIPv4(ip))
            throw new TunnelException($"{Tag}: the server's address is not a public IPv4 address");
        return ip;
    }

    public async Task<string> StartAsync(ConnectRequest request, CancellationToken cancel)
    {
        localNetwork = request.LocalNetwork;
        // The files are checked before any cleanup or route change, so an incomplete install fails
        // without touching the system.
        var required = Hysteria
            ? new[] { "xray.exe", "hysteria.exe", "hev-socks5-tunnel.exe", "wintun.dll", "msys-2.0.dll" }
            : new[] { "xray.exe", "hev-socks5-tunnel.exe", "wintun.dll", "msys-2.0.dll" };
        foreach (var file in required)
            if (!File.Exists(Path.Combine(Machine.InstallFolder, file)))
                throw new TunnelException($"{Tag}: not in this build ({file} missing)");
        await XrayDriver.CleanUpAfterCrash().ConfigureAwait(false);
        await CleanUpAfterCrash().ConfigureAwait(false);
        var plan = await Plan(request.Credentials, cancel).ConfigureAwait(false);
        node = plan.Node;
        nodePort = plan.Port;
        Network = HandshakeRecipes.Network(request.Credentials);
        (gateway, realIf) = NetConfig.BestRoute(node);
        // Written before any route is added and rewritten wherever node or realIf changes, so the
        // file always names the current host route.
        await File.WriteAllTextAsync(ActiveFile, new JsonObject
        {
            ["node"] = node.ToString(), ["if"] = realIf,
        }.ToJsonString(), cancel).ConfigureAwait(false);
        await File.WriteAllTextAsync(KindFile, VpnProtocols.ToWire(kind), cancel).ConfigureAwait(false);
        await WriteConfigs(plan.XrayJson, plan.HysteriaJson, cancel).ConfigureAwait(false);
        hysteriaPort = plan.HysteriaPort;
        var upTimer = Stopwatch.StartNew();
        // The host route, the leak blocks and the adapter start together and are awaited later;
        // the catch below waits for the ones still running.
        var nodeRoute = NetConfig.AddHostRoute(node, gateway, realIf);
        nodeOn53 = nodePort == 53;
        // The node is passed only when it listens on port 53, so the DNS block lets its traffic
        // through.
        var leakBlocks = NetConfig.BlockLeaks(nodeOn53 ? node : null, localNetwork);
        var tunnel = HevTunnel.Shared.EnsureUpAsync(SocksPort, cancel);
        var routing = Task.CompletedTask;
        try
        {
            // The job must exist before LaunchEngines, which puts both engines in it; StopAsync
            // disposes it and then waits for them to exit.
            job = new ProcessJob();
            await LaunchEngines($"{Tag}: the engine did not start", cancel).ConfigureAwait(false);
            tunIf = await tunnel.ConfigureAwait(false);
            await nodeRoute.ConfigureAwait(false);
            Task[] routed = [
                NetConfig.RouteEverythingThrough(tunIf),
                NetConfig.UseTunnelDns(tunIf, VpnCredentials.DnsServers),
                leakBlocks,
            ];
            // Declared before the try so the catch can drain the three routing steps too; before
            // this line it is a completed task, so draining it is harmless.
            routing = Task.WhenAll(routed);
            await routing.ConfigureAwait(false);
            await guard.ApplyAsync(tunIf, node, localNetwork, present: true).ConfigureAwait(false);
            Machine.Log($"[{Tag}] up in {upTimer.ElapsedMilliseconds} ms: node {node}:{nodePort} via if {realIf}, adapter if {tunIf}");
        }
        catch
        {
            // Waiting on the started tasks keeps them from running on after the failure; route and
            // IO errors from them are swallowed so the first exception is the one rethrown.
            try { await Task.WhenAll(nodeRoute, leakBlocks, routing).ConfigureAwait(false); }
            catch (Exception drained) when (drained is TunnelRouteException or IOException) { }
            throw;
        }
        // Subscribed only after a full start, so a failed start leaves no handler behind.
        HevTunnel.Shared.Died += OnHevDied;
        return $"{node}:{nodePort}";
    }

    private static async Task WriteConfigs(string xrayJson, string? hysteriaJson, CancellationToken cancel)
    {
        await File.WriteAllTextAsync(XrayConfig, xrayJson, cancel).ConfigureAwait(false);
        if (hysteriaJson != null)
            await File.WriteAllTextAsync(HysteriaConfig, hysteriaJson, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// hysteria goes first because the xray front dials its port. Each wait lasts up to eight
    /// seconds and ends only when the port's loopback listener is the process just launched, so a
    /// stale listener on the port does not count. The fields are set only after both are up; on any
    /// failure, both new processes are killed.
    /// </summary>
    private async Task LaunchEngines(string failure, CancellationToken cancel)
    {
        Process? hysteriaProcess = null, xrayProcess = null;
        try
        {
            if (Hysteria)
            {
                hysteriaProcess = Engine.Launch(job!, "hysteria.exe", "hysteria", Folder, OnEngineExited,
                    "client", "-c", HysteriaConfig, "--disable-update-check", "--log-level", "warn");
                await XrayDriver.WaitFor(() => ListeningIsOurs(hysteriaPort, hysteriaProcess), TimeSpan.FromSeconds(8),
                    failure, cancel).ConfigureAwait(false);
            }
            xrayProcess = Engine.Launch(job!, "xray.exe", "xray", Folder, OnEngineExited,
                "run", "-c", XrayConfig);
            await XrayDriver.WaitFor(() => ListeningIsOurs(SocksPort, xrayProcess), TimeSpan.FromSeconds(8),
                failure, cancel).ConfigureAwait(false);
        }
        catch
        {
            Discard(xrayProcess);
            Discard(hysteriaProcess);
            throw;
        }
        hysteria = hysteriaProcess;
        xray = xrayProcess;
    }

    private static void Discard(Process? process)
    {
        if (process == null) return;
        // Kill errors for a process that already exited or cannot be killed are ignored, and the
        // handle is still disposed.
        try { process.Kill(); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }

    private bool ListeningIsOurs(int port, Process ours)
    {
        // Throwing here ends the wait at once with the exit code instead of waiting out the eight
        // seconds.
        if (ours.HasExited) throw new TunnelException($"{Tag}: the engine exited on start ({Engine.ExitCode(ours)})");
        return TcpTable.LoopbackListenerPid(port) == ours.Id;
    }

    private void OnEngineExited(Process process)
    {
        // Exits of processes no longer held in the fields are ignored; Retire clears a field
        // before killing, so a relaunch does not raise Died.
        if (stopping || (process != xray && process != hysteria)) return;
        Machine.Log($"[{Tag}] {(process == hysteria ? "hysteria" : "xray")} exited ({Engine.ExitCode(process)})");
        Died?.Invoke($"{Tag}: the engine stopped");
    }

    /// <summary>Forwards the adapter's death unless the tunnel is being stopped.</summary>
    private void OnHevDied(string reason)
    {
        if (!stopping) Died?.Invoke(reason);
    }

    /// <summary>Another node, the local door and the adapter untouched: the new host route goes
    /// in first, the new configs are in place before the engines restart, and the old host
    /// route is removed last; on a failure the new host route is removed again.</summary>
    public async Task<string> SwapNodeAsync(JsonObject credentials, CancellationToken cancel)
    {
        if (job == null || gateway == null || node == null || stopping)
            throw new TunnelException($"{Tag}: the tunnel is not up");
        var plan = await Plan(credentials, cancel).ConfigureAwait(false);
        var next = plan.Node;
        var sameNode = next.Equals(node);
        // The new host route goes in before the engines restart, so the new node is reachable
        // outside the tunnel; the same address needs no route change.
        if (!sameNode) await NetConfig.AddHostRoute(next, gateway, realIf).ConfigureAwait(false);
        try
        {
            await WriteConfigs(plan.XrayJson, plan.HysteriaJson, cancel).ConfigureAwait(false);
            hysteriaPort = plan.HysteriaPort;
            // The DNS block changes only when the node let through it changes: another node where
            // the old or the new one uses port 53, or the same node moving to or from port 53.
            if ((!sameNode && (nodeOn53 || plan.Port == 53)) || nodeOn53 != (plan.Port == 53))
            {
                dnsRule = await NetConfig.ReblockDns(dnsRule, plan.Port == 53 ? next : null).ConfigureAwait(false);
                nodeOn53 = plan.Port == 53;
            }
            await RelaunchEngines($"{Tag}: the engine did not start on the new node", cancel).ConfigureAwait(false);
        }
        catch
        {
            if (!sameNode) await NetConfig.DeleteHostRoute(next, realIf).ConfigureAwait(false);
            throw;
        }
        // The old route is removed only after the engines run on the new node.
        if (!sameNode) await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
        node = next;
        nodePort = plan.Port;
        Network = HandshakeRecipes.Network(credentials);
        await File.WriteAllTextAsync(ActiveFile, new JsonObject
        {
            ["node"] = node.ToString(), ["if"] = realIf,
        }.ToJsonString(), cancel).ConfigureAwait(false);
        Machine.Log($"[{Tag}] switched to node {node}:{nodePort}");
        return $"{node}:{nodePort}";
    }

    /// <summary>On a new network the node's host route follows the best route if that really
    /// changed, and the engines restart on new sockets.</summary>
    public async Task RestartOnNewNetworkAsync(CancellationToken cancel)
    {
        if (job == null || gateway == null || node == null || stopping)
            throw new TunnelException($"{Tag}: the tunnel is not up");
        // PhysicalPath returning null means no usable network, which ends the restart before
        // anything is torn down.
        var best = NetConfig.PhysicalPath() ?? throw new TunnelException($"{Tag}: no network to restart on");
        if (best.IfIndex != realIf || !best.Gateway.Equals(gateway))
        {
            // The old route is deleted while realIf still holds the old interface it was added on.
            await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
            (gateway, realIf) = (best.Gateway, best.IfIndex);
            await File.WriteAllTextAsync(ActiveFile, new JsonObject
            {
                ["node"] = node.ToString(), ["if"] = realIf,
            }.ToJsonString(), cancel).ConfigureAwait(false);
            await NetConfig.AddHostRoute(node, gateway, realIf).ConfigureAwait(false);
        }
        // The engines restart even when the route is unchanged, so they open fresh sockets on the
        // new network.
        await RelaunchEngines($"{Tag}: the engine did not restart", cancel).ConfigureAwait(false);
        Machine.Log($"[{Tag}] restarted on the new network: via if {realIf}");
    }

    public async Task NetworkChangedAsync()
    {
        // Nothing is applied before the adapter is up or once a stop has begun.
        if (stopping || tunIf == 0) return;
        await guard.ApplyAsync(tunIf, node, localNetwork, present: false).ConfigureAwait(false);
    }

    /// <summary>Stops both engines, waits until their ports are free, then starts them again.</summary>
    private async Task RelaunchEngines(string failure, CancellationToken cancel)
    {
        xray = await Retire(xray).ConfigureAwait(false);
        hysteria = await Retire(hysteria).ConfigureAwait(false);
        // Up to five seconds for no loopback listener to remain on SocksPort or, for Hysteria 2,
        // on the hysteria port, so the new engines can bind.
        await XrayDriver.WaitFor(
            () => TcpTable.LoopbackListenerPid(SocksPort) == null
                && (!Hysteria || TcpTable.LoopbackListenerPid(hysteriaPort) == null),
            TimeSpan.FromSeconds(5), $"{Tag}: the old engine kept its port", cancel).ConfigureAwait(false);
        await LaunchEngines(failure, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// The matching field is cleared before the kill, so OnEngineExited ignores this exit. If Kill
    /// throws anything but InvalidOperationException, the process is returned undisposed and the
    /// caller stores it back in its field.
    /// </summary>
    private async Task<Process?> Retire(Process? old)
    {
        if (old == null) return null;
        if (old == xray) xray = null; else hysteria = null;
        try { old.Kill(); } catch (InvalidOperationException) { } catch { return old; }
        // A process that does not exit within five seconds is only logged and then disposed
        // anyway.
        try { await old.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { Machine.Log($"[{Tag}] an old engine did not exit in 5 s"); }
        old.Dispose();
        return null;
    }

    public async Task StopAsync()
    {
        stopping = true;
        HevTunnel.Shared.Died -= OnHevDied;
        // Disposing the job comes after stopping is set, so the exits it causes are not reported
        // as deaths.
        job?.Dispose(); job = null;
        foreach (var process in new[] { xray, hysteria })
        {
            if (process == null) continue;
            // Each engine gets up to five seconds to exit before its handle is disposed
            // regardless.
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { Machine.Log($"[{Tag}] an engine did not exit in 5 s"); }
            process.Dispose();
        }
        xray = null; hysteria = null;
        // Routing through the adapter is removed before the leak blocks and host route, and tunIf
        // is reset so NetworkChangedAsync stops acting.
        if (tunIf > 0) await NetConfig.StopRoutingThrough(tunIf).ConfigureAwait(false);
        tunIf = 0;
        // The leak blocks and the guard are removed while the host route is deleted; all three are
        // awaited before node is cleared.
        var blocks = Task.WhenAll(NetConfig.RemoveLeakBlocks(), guard.RemoveAsync());
        if (node != null) await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
        await blocks.ConfigureAwait(false);
        node = null;
        Forget();
    }

    /// <summary>
    /// Deletes the configs and the active-node record; an IOException on any one leaves that file
    /// and goes on to the next.
    /// </summary>
    private static void Forget()
    {
        foreach (var file in new[] { XrayConfig, HysteriaConfig, ActiveFile, KindFile })
            try { File.Delete(file); } catch (IOException) { }
    }
}
