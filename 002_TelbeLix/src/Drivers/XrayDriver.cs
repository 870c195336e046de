/*
 * Runs the xray engine as a local SOCKS proxy for a VMess node and sends the machine's traffic
 * through the shared hev adapter in front of that proxy. StartAsync checks the bundled binaries
 * and clears any crash record left by either proxy driver. It then writes its own record before it
 * adds the first route, launches xray under a ProcessJob, waits until xray owns the SOCKS
 * listener, and only then raises the adapter and moves traffic and DNS onto it. StopAsync sets the
 * stopping flag first, so the exits it causes raise no Died, and undoes the steps in roughly
 * reverse order. The static cleanup reads a driver's active.json to delete the host route a
 * crashed run left.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;
using Garsator.Core.Xray;
using TelbeLix.Net;

namespace TelbeLix.Drivers;

/// <summary>V2Ray: xray.exe with the node's VMess outbound behind the local SOCKS port, and the hev
/// adapter in front of that port, as <see cref="ProxyDriver"/> does for the newer protocols.</summary>
internal sealed class XrayDriver : ITunnelDriver
{
    /// <summary>
    /// The job the engine is launched into; StopAsync disposes it before it disposes the Process
    /// itself.
    /// </summary>
    private ProcessJob? job;
    private Process? xray;
    /// <summary>
    /// Kept so StopAsync and the crash record can delete the same host route that StartAsync added;
    /// realIf is the interface BestRoute chose for reaching the node.
    /// </summary>
    private IPAddress? node;
    /// <summary>
    /// tunIf stays 0 until the adapter is up, and NetworkChangedAsync and StopAsync test for that.
    /// </summary>
    private int realIf, tunIf;
    /// <summary>
    /// Set by StopAsync and read by the exit and death callbacks; volatile lets those callbacks see
    /// the flag without a lock.
    /// </summary>
    private volatile bool stopping;
    private bool localNetwork;
    /// <summary>
    /// Applied with present: true once traffic runs through the adapter, applied again with
    /// present: false on network changes, and removed in StopAsync.
    /// </summary>
    private readonly LocalNetGuard guard = new();

    public string? Network { get; private set; }
    public event Action<string>? Died;

    /// <summary>
    /// The crash record and the generated xray config both live here, so one folder holds
    /// everything a crash cleanup must look at.
    /// </summary>
    private static string Folder => Machine.Sub("xray");
    private static string ActiveFile => Path.Combine(Folder, "active.json");
    private static string ConfigFile => Path.Combine(Folder, "xray.json");

    public async Task<string> StartAsync(ConnectRequest request, CancellationToken cancel)
    {
        // Kept for NetworkChangedAsync, which reapplies the guard with the same choice.
        localNetwork = request.LocalNetwork;
        var v2ray = XrayRecipe.Build(request.Credentials);
        // A missing file fails the start before any route, firewall block or process is touched.
        foreach (var file in new[] { "xray.exe", "hev-socks5-tunnel.exe", "wintun.dll", "msys-2.0.dll" })
            if (!File.Exists(Path.Combine(Machine.InstallFolder, file)))
                throw new TunnelException($"v2ray: not in this build ({file} missing)");
        // Either proxy driver may have crashed last; both records are cleared first.
        await CleanUpAfterCrash().ConfigureAwait(false);
        await ProxyDriver.CleanUpAfterCrash().ConfigureAwait(false);
        // Parse throws on a hostname, so the address must be a literal; the check below then
        // refuses anything the helper does not call public IPv4.
        node = IPAddress.Parse(v2ray.Address);
        if (!HandshakeRecipes.IsPublicIPv4(node))
            throw new TunnelException("v2ray: the server's address is not a public IPv4 address");
        Network = HandshakeRecipes.Network(request.Credentials);
        (var gateway, realIf) = NetConfig.BestRoute(node);
        // The record a crash cleanup reads goes down before the first route.
        await File.WriteAllTextAsync(ActiveFile, new JsonObject { ["node"] = node.ToString(), ["if"] = realIf }.ToJsonString(), cancel).ConfigureAwait(false);
        // xray is told to listen on ProxyDriver.SocksPort, the same port that the readiness wait
        // and the hev adapter use below.
        await File.WriteAllTextAsync(ConfigFile, XrayConfigBuilder.Build(v2ray, ProxyDriver.SocksPort).ToJsonString(), cancel).ConfigureAwait(false);
        // The route to the node goes through the real gateway, so the engine's own connection
        // stays off the adapter once everything else is routed into it.
        await NetConfig.AddHostRoute(node, gateway, realIf).ConfigureAwait(false);
        // Only a node on port 53 passes its address to BlockLeaks. For example, port 53 passes the
        // node, and port 443 passes null.
        await NetConfig.BlockLeaks(v2ray.Port == 53 ? node : null, localNetwork).ConfigureAwait(false);
        job = new ProcessJob();
        var started = Engine.Launch(job, "xray.exe", "xray", Folder, OnEngineExited, "run", "-c", ConfigFile);
        // Assigned after launch. OnEngineExited ignores any process that is not this one, and an
        // exit reported before this line is still caught by the HasExited check in the wait.
        xray = started;
        // Ready means a loopback listener on the SOCKS port whose pid is this engine's, so a
        // listener owned by another process does not count. An early exit throws with the exit
        // code instead of waiting out the 8 seconds.
        await WaitFor(() => started.HasExited
                ? throw new TunnelException($"v2ray: the engine exited on start ({Engine.ExitCode(started)})")
                : TcpTable.LoopbackListenerPid(ProxyDriver.SocksPort) == started.Id,
            TimeSpan.FromSeconds(8), "v2ray: the engine did not start", cancel).ConfigureAwait(false);
        // The adapter is raised only after xray accepts connections, and the interface index it
        // returns drives routing, DNS and the guard.
        tunIf = await HevTunnel.Shared.EnsureUpAsync(ProxyDriver.SocksPort, cancel).ConfigureAwait(false);
        await NetConfig.RouteEverythingThrough(tunIf).ConfigureAwait(false);
        await NetConfig.UseTunnelDns(tunIf, VpnCredentials.DnsServers).ConfigureAwait(false);
        await guard.ApplyAsync(tunIf, node, localNetwork, present: true).ConfigureAwait(false);
        // Subscribed last, so a start that throws partway leaves no handler attached; StopAsync
        // removes it.
        HevTunnel.Shared.Died += OnHevDied;
        Machine.Log($"[v2ray] up: {v2ray} via if {realIf}, adapter if {tunIf}");
        return v2ray.Endpoint;
    }

    /// <summary>Polls <paramref name="ready"/> every 100 ms; past <paramref name="within"/> the start fails with <paramref name="failure"/>.</summary>
    public static async Task WaitFor(Func<bool> ready, TimeSpan within, string failure, CancellationToken cancel)
    {
        // ready is checked before the deadline, so a condition that is already true returns
        // without delay. With 8 seconds the wait makes about 80 polls, and a cancelled token
        // throws out of Task.Delay rather than with the failure message.
        var deadline = Stopwatch.StartNew();
        while (!ready())
        {
            if (deadline.Elapsed > within) throw new TunnelException(failure);
            await Task.Delay(100, cancel).ConfigureAwait(false);
        }
    }

    private void OnEngineExited(Process process)
    {
        // Exits during StopAsync, or of a process this run no longer holds, are not reported as a
        // death.
        if (stopping || process != xray) return;
        Machine.Log($"[v2ray] xray exited ({Engine.ExitCode(process)})");
        Died?.Invoke("v2ray: the engine stopped");
    }

    private void OnHevDied(string reason)
    {
        // Adapter deaths during teardown are swallowed, as engine exits are.
        if (!stopping) Died?.Invoke(reason);
    }

    public async Task NetworkChangedAsync()
    {
        // Does nothing before the adapter is up or once stopping has begun, so a late network
        // event cannot reapply the guard over a teardown.
        if (stopping || tunIf == 0) return;
        await guard.ApplyAsync(tunIf, node, localNetwork, present: false).ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        // Set before the job and process are disposed, because disposing them can end xray and
        // trigger OnEngineExited.
        stopping = true;
        HevTunnel.Shared.Died -= OnHevDied;
        job?.Dispose();
        job = null;
        xray?.Dispose();
        xray = null;
        // Routing is undone only if the adapter came up; a start that failed earlier leaves tunIf
        // at 0.
        if (tunIf > 0) await NetConfig.StopRoutingThrough(tunIf).ConfigureAwait(false);
        tunIf = 0;
        // Leak blocks and the guard are removed in parallel, because neither depends on the other.
        await Task.WhenAll(NetConfig.RemoveLeakBlocks(), guard.RemoveAsync()).ConfigureAwait(false);
        // node is null when the start failed before parsing the address, and then no host route
        // exists.
        if (node != null) await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
        node = null;
        // The files are deleted last, so a crash before this point leaves the record for the next
        // CleanUpAfterCrash.
        Forget(ConfigFile, ActiveFile);
    }

    /// <summary>What a crashed run left: its host route, the leak blocks and its files.</summary>
    public static Task CleanUpAfterCrash() => CleanUpAfterCrash(ActiveFile, ConfigFile);

    /// <summary>A proxy driver's crash record undone: the host route its active.json names, the
    /// leak blocks, then the files. Without a record there is nothing to undo.</summary>
    internal static async Task CleanUpAfterCrash(string activeFile, params string[] files)
    {
        // active.json is written before any route, so its absence means the crashed run changed
        // nothing that needs undoing.
        if (!File.Exists(activeFile)) return;
        // The route is undone first. UndoHostRoute only logs when the record is unreadable, so the
        // blocks and files are still cleared.
        await UndoHostRoute(activeFile).ConfigureAwait(false);
        await NetConfig.RemoveLeakBlocks().ConfigureAwait(false);
        // The record is deleted together with the files that the caller passes.
        Forget([activeFile, .. files]);
    }

    /// <summary>Deletes the host route a driver's active.json names, if it names one.</summary>
    internal static async Task UndoHostRoute(string activeFile)
    {
        try
        {
            if (JsonNode.Parse(await File.ReadAllTextAsync(activeFile).ConfigureAwait(false)) is JsonObject active
                && IPAddress.TryParse(active["node"]?.GetValue<string>(), out var left)
                && active["if"]?.GetValue<int>() is { } ifIndex)
            {
                Machine.Log($"[cleanup] host route to {left} left by a crash ({activeFile})");
                await NetConfig.DeleteHostRoute(left, ifIndex).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            Machine.Log($"[cleanup] unreadable crash record {activeFile}: {e.Message}");
        }
    }

    private static void Forget(params string[] files)
    {
        // Deleting a missing file does not throw, and an IOException such as a locked file is
        // ignored, so cleanup goes on.
        foreach (var file in files)
            try { File.Delete(file); } catch (IOException) { }
    }
}
