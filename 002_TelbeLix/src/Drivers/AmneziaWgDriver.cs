using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.Json.Nodes;
using Garsator.Core;
using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;
using Garsator.Core.Watchdog;
using TelbeLix.Net;

namespace TelbeLix.Drivers;

/// <summary>
/// AmneziaWG: the tunnel runs as its own Windows service, hosted by this
/// executable. The driver pins a host route to the server, installs and
/// starts that service, sets the tunnel's DNS and watches it.
/// </summary>
internal sealed partial class AmneziaWgDriver : ITunnelDriver
{
    public const string TunnelName = "GARSATOR-AWG";

    /// <summary>
    /// The UAPI pipe of the running AmneziaWG tunnel.
    /// </summary>
    private const string UapiPipe = @"ProtectedPrefix\Administrators\AmneziaWG\" + TunnelName;

    private static string ServiceName => "AmneziaWGTunnel$" + TunnelName;

    private static string Folder => Machine.Sub("amneziawg");
    private static string ConfPath => Path.Combine(Folder, TunnelName + ".conf");
    private static string ActiveFile => Path.Combine(Folder, "active.json");

    public string? Network { get; private set; }
    public event Action<string>? Died;

    /// <summary>Set once the driver stops the tunnel itself.</summary>
    private volatile bool stopping;
    private Timer? watch;
    private AmneziaWgConfig? current;

    /// <summary>The server's address, and the real route to it. Null before the tunnel.</summary>
    private IPAddress? node;
    private IPAddress? gateway;
    private int realIf;

    /// <summary>
    /// Bring a tunnel up.
    /// </summary>
    public async Task<string> StartAsync(ConnectRequest request, CancellationToken cancel)
    {
        var config = HandshakeRecipes.AmneziaWg(request.Credentials);
        foreach (var library in new[] { "amneziawg-tunnel.dll", "wintun.dll" })
        {
            if (!File.Exists(Path.Combine(Machine.InstallFolder, library)))
            { throw new TunnelException("amneziawg: not in this build (" + library + " missing)"); }
        }

        // Clears what a crashed earlier run left, before a new host route or service is made under
        // the same names.
        await CleanUpAfterCrash().ConfigureAwait(false);

        var address = await Resolve(config.Host, cancel).ConfigureAwait(false);
        (gateway, realIf) = NetConfig.BestRoute(address);
        node = address;
        // Written before the server can be started — a crash after it
        // names the node, not just the file.
        await WriteActive(cancel).ConfigureAwait(false);
        // The host route to the server goes in before the tunnel starts, so the tunnel's own
        // routes cannot capture the packets that carry it.
        await NetConfig.AddHostRoute(address, gateway, realIf).ConfigureAwait(false);
        await File.WriteAllTextAsync(ConfPath, config.ToAwgQuick(address), cancel).ConfigureAwait(false);

        string sc = Machine.System32("sc.exe");
        string exe = Path.Combine(Machine.InstallFolder, "TelbeLix.exe");
        await Must(sc, "create", ServiceName, "binPath=", $"\"{exe}\" /amneziawg \"{ConfPath}\"",
                   "type=", "own", "start=", "demand", "depend=", "Nsi/TcpIp",
                   "DisplayName=", "GARSATOR AmneziaWG tunnel").ConfigureAwait(false);
        await Must(sc, "sidtype", ServiceName, "unrestricted").ConfigureAwait(false);
        await Must(sc, "start", ServiceName).ConfigureAwait(false);
        // Deleting right after start only marks the service for deletion; it stays registered
        // while it runs and is removed by the system once it stops, so a crash leaves no installed
        // service behind.
        await Machine.Try(sc, "delete", ServiceName).ConfigureAwait(false);

        var deadline = DateTime.UtcNow.AddSeconds(20);
        for (;;)
        {
            cancel.ThrowIfCancellationRequested();
            var status = Status();
            if (status == ServiceControllerStatus.Running) { break; }
            // Null means the service is gone, which the delete above causes once it stops; either
            // way it will not come up again.
            if (status is null or ServiceControllerStatus.Stopped)
            { throw new TunnelException("amneziawg: the tunnel did not start"); }
            if (DateTime.UtcNow > deadline)
            { throw new TunnelException("amneziawg: the tunnel took too long to start"); }
            await Task.Delay(250, cancel).ConfigureAwait(false);
        }

        // The service can be running before its adapter is there, so wait for the adapter.
        var until = DateTime.UtcNow.AddSeconds(10);
        int? index;
        // Polls every 250 ms for up to 10 s; StartAsync throws if the adapter has not appeared by
        // then.
        while ((index = NetConfig.AdapterIndex(TunnelName)) is null)
        {
            if (DateTime.UtcNow > until)
            { throw new TunnelException("amneziawg: the tunnel's adapter did not come up"); }
            await Task.Delay(250, cancel).ConfigureAwait(false);
        }

        await NetConfig.UseTunnelDns(index.Value,
                                     VpnCredentials.DnsServers).ConfigureAwait(false);

        // Watch the tunnel service: if it stops by itself, report it.
        watch = new Timer(_ =>
        {
            // The timer keeps firing every 2 s until it is disposed here or in StopAsync; a stop
            // the driver asked for is never reported as a death.
            if (stopping || Status() == ServiceControllerStatus.Running) { return; }
            watch?.Dispose();
            Machine.Log("[amneziawg] tunnel service stopped by itself");
            Died?.Invoke("amneziawg: tunnel stopped");
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        current = config;
        Network = HandshakeRecipes.Network(request.Credentials);
        Machine.Log($"[amneziawg] up: {config}");
        if (request.LocalNetwork)
        { Machine.Log("[amneziawg] local network sharing asked for: not on AmneziaWG, whose own firewall keeps the lock (as WireGuard)"); }
        return $"{address}:{config.Port}";
    }

    private static async Task<IPAddress> Resolve(string host, CancellationToken cancel)
    {
        if (!IPAddress.TryParse(host, out var ip))
        {
            // Bounded and cancellable, and only the first IPv4 address is wanted.
            using var dns = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            dns.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                var found = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork,
                                                            dns.Token).ConfigureAwait(false);
                // An empty answer leaves ip null, which the check below turns into an error.
                ip = found.FirstOrDefault()!;
            }
            catch (SocketException) { }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            { }
            if (ip is null)
            { throw new TunnelException("amneziawg: could not find the server's address"); }
        }
        // Only a public IPv4 address.
        if (!HandshakeRecipes.IsPublicIPv4(ip))
        { throw new TunnelException("amneziawg: the server's address is not a public IPv4 address"); }
        return ip;
    }

    private static ServiceControllerStatus? Status()
    {
        try { using var controller = new ServiceController(ServiceName); return controller.Status; }
        catch (InvalidOperationException) { return null; } // not there
    }

    /// <summary>
    /// The gateway or interface behind the node may have moved. A route under a stale gateway
    /// would send the tunnel's traffic the wrong way, so the host route follows the real path.
    /// </summary>
    public async Task NetworkChangedAsync()
    {
        // Only acts while a tunnel is up and not being stopped.
        if (stopping || node is null || gateway is null) { return; }
        var best = NetConfig.PhysicalPath();
        if (best is null) { return; }
        // The real path moved: drop the old route and remember the new one.
        if (best.IfIndex != realIf || !best.Gateway.Equals(gateway))
        {
            // The old route is removed under the old interface index, before realIf is
            // overwritten.
            await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
            (gateway, realIf) = (best.Gateway, best.IfIndex);
            // The crash record must name the interface the route now sits on.
            await WriteActive(CancellationToken.None).ConfigureAwait(false);
        }
        // Nothing to do when the route is already there.
        if (LocalNetwork.AlreadyThere(NetConfig.Ipv4Routes(), new NetRoute(new IPNetwork(node, 32), realIf, gateway)))
        { return; }
        await NetConfig.AddHostRoute(node, gateway, realIf).ConfigureAwait(false);
        Machine.Log($"[amneziawg] node route again via if {realIf}");
    }

    /// <summary>What the crash recovery reads back.</summary>
    private Task WriteActive(CancellationToken cancel)
        => File.WriteAllTextAsync(ActiveFile, new JsonObject
        {
            ["node"] = node?.ToString(),
            ["if"] = realIf,
        }.ToJsonString(), cancel);

    /// <summary>
    /// Switch the tunnel to another server in place. The adapter stays, the node's new
    /// address is routed and the old one unrouted. A failure leaves the old config in
    /// place — and if setting the new address worked but the peer did not, the address
    /// is taken away again.
    /// </summary>
    public async Task SwapNodeAsync(JsonObject credentials, CancellationToken cancel)
    {
        var next = HandshakeRecipes.AmneziaWg(credentials);
        var old = current ?? throw new TunnelException("amneziawg: no tunnel to switch");
        var address = await Resolve(next.Host, cancel).ConfigureAwait(false);
        var oldIp = old.Address.Split('/')[0];
        var newIp = next.Address.Split('/')[0];
        var netsh = Machine.System32("netsh.exe");

        if (node is null || gateway is null) { throw new TunnelException("amneziawg: no tunnel to switch"); }
        // The same server under a new config needs no route change, and its route must not be
        // removed on failure.
        var sameNode = address.Equals(node);
        if (!sameNode)
        {
            // Before the peer switch: the handshake packets go to the new server as soon as
            // the peer is set. A failed peer switch takes the route away again.
            await NetConfig.AddHostRoute(address, gateway, realIf).ConfigureAwait(false);
        }
        string? error;
        try
        {
            // The new tunnel address is added beside the old one, so the interface is never left
            // without an address; the old one goes only after the peer switch succeeds.
            if (newIp != oldIp)
            {
                await Must(netsh, "interface", "ipv4", "add", "address", "name=" + TunnelName,
                           "address=" + newIp, "mask=255.255.255.255", "store=active").ConfigureAwait(false);
            }
            // One UAPI set message switches the peer as a whole.
            error = await Uapi(next.ToUapiSet(address), cancel).ConfigureAwait(false);
        }
        catch
        {
            // Rolls back the new route and the new address; when the add itself threw, the delete
            // finds nothing and Try only logs that.
            if (!sameNode) { await NetConfig.DeleteHostRoute(address, realIf).ConfigureAwait(false); }
            if (newIp != oldIp)
            {
                await Machine.Try(netsh, "interface", "ipv4", "delete", "address",
                                  "name=" + TunnelName, "address=" + newIp).ConfigureAwait(false);
            }
            throw;
        }
        if (error is not null)
        {
            if (!sameNode) { await NetConfig.DeleteHostRoute(address, realIf).ConfigureAwait(false); }
            if (newIp != oldIp)
            {
                await Machine.Try(netsh, "interface", "ipv4", "delete", "address",
                                  "name=" + TunnelName, "address=" + newIp).ConfigureAwait(false);
            }
            throw new TunnelException($"amneziawg: the tunnel refused the new node ({error})");
        }

        current = next;
        Network = HandshakeRecipes.Network(credentials);
        if (!sameNode)
        {
            // The old node's route is removed only after the peer switch succeeded, so traffic to
            // it keeps flowing until then.
            await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false);
            node = address;
            await WriteActive(CancellationToken.None).ConfigureAwait(false);
        }
        if (newIp != oldIp)
        {
            await Machine.Try(netsh, "interface", "ipv4", "delete", "address",
                              "name=" + TunnelName, "address=" + oldIp).ConfigureAwait(false);
        }
        Machine.Log($"[amneziawg] switched: {next}");
    }

    /// <summary>
    /// The tunnel's counters for the watchdog, read over the UAPI pipe.
    /// Null when the pipe or the answer is missing — a tunnel that is not up.
    /// </summary>
    public static WireGuardStats? Stats()
    {
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Blocks synchronously for at most 2 s.
            return AmneziaWgConfig.ParseStats(Exchange("get=1\n\n", cancel.Token).GetAwaiter().GetResult());
        }
        catch (Exception e)
            when (e is IOException or System.TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        { return null; } // not up yet, or gone
    }

    /// <summary>
    /// Send one set request over the pipe, bounded at five seconds: null when the tunnel
    /// took it, otherwise why not.
    /// </summary>
    private static async Task<string?> Uapi(string set, CancellationToken cancel)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var lines = (await Exchange(set, cts.Token).ConfigureAwait(false)).Split('\n');
            // The reply carries a line such as "errno=0"; [6..] cuts the "errno=" prefix, leaving
            // "0" on success.
            var errno = lines.FirstOrDefault(l => l.StartsWith("errno=", StringComparison.Ordinal))?[6..];
            return errno == "0" ? null : "errno " + (errno ?? "missing");
        }
        catch (Exception e) when (e is IOException or System.TimeoutException or UnauthorizedAccessException)
        { return e.GetType().Name; }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        { return "no answer in 5 s"; } // the deadline, not the caller's cancel
    }

    private static async Task<string> Exchange(string request, CancellationToken cancel)
    {
        await using var pipe = new NamedPipeClientStream(
            ".", UapiPipe, PipeDirection.InOut);
        await pipe.ConnectAsync(cancel).ConfigureAwait(false);
        // The write is inside the caller's bound too.
        var bytes = Encoding.ASCII.GetBytes(request);
        await pipe.WriteAsync(bytes, cancel).ConfigureAwait(false);

        var answer = new StringBuilder();
        var buffer = new byte[4096];
        // A UAPI reply ends with an empty line; a closed pipe (read of 0) ends the loop early with
        // what arrived so far.
        while (!answer.ToString().EndsWith("\n\n", StringComparison.Ordinal))
        {
            var read = await pipe.ReadAsync(buffer, cancel).ConfigureAwait(false);
            if (read == 0) { break; }
            answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }
        // The request and reply buffers may hold key material, so they are zeroed once used.
        Array.Clear(bytes);
        Array.Clear(buffer);
        return answer.ToString();
    }

    /// <summary>
    /// Stop the tunnel and take down what it set up.
    /// </summary>
    public async Task StopAsync()
    {
        // Set before the service is stopped so the watch timer does not report this stop as a
        // death.
        stopping = true;
        watch?.Dispose();
        watch = null;
        // A bounded stop and delete of the tunnel service.
        await StopService(ServiceName).ConfigureAwait(false);

        // realIf still names the interface the route was added on, since NetworkChangedAsync keeps
        // it current.
        if (node is not null) { await NetConfig.DeleteHostRoute(node, realIf).ConfigureAwait(false); }
        node = null;
        Forget();
    }

    /// <summary>
    /// Stop a driver-owned service with a hard deadline, then delete it. Past the
    /// deadline only the deletion is left.
    /// </summary>
    internal static async Task StopService(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            for (;;)
            {
                service.Refresh();
                var status = service.Status;
                if (status == ServiceControllerStatus.Stopped) { break; }
                // Stop is only asked of a running or paused service; pending states are waited
                // out.
                if (status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused)
                {
                    try { service.Stop(); } catch (InvalidOperationException) { } // raced ourselves
                }
                if (DateTime.UtcNow > deadline)
                {
                    Machine.Log($"[amneziawg] {name} did not stop in 20 s ({status})");
                    break;
                }
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
        catch (InvalidOperationException) { return; } // not installed — the delete has nothing to do
        // Runs after a timeout too; a delete of a service that is still running takes effect once
        // it stops.
        await Machine.Run(Machine.System32("sc.exe"), "delete", name).ConfigureAwait(false);
    }

    private static void Forget()
    {
        // Deleting active.json marks a clean stop, so no crash recovery is due next start.
        foreach (var file in new[] { ConfPath, ActiveFile })
        { try { File.Delete(file); } catch (IOException) { } } // a leftover is removed next time
    }

    /// <summary>Like <see cref="Machine.Run"/>, failing with a readable error.</summary>
    private static async Task Must(string exe, params string[] args)
    {
        var (code, output) = await Machine.Run(exe, args).ConfigureAwait(false);
        // args[0] is the sc or netsh verb, for example "create" or "interface".
        if (code != 0)
        { throw new TunnelException($"amneziawg: {args[0]} failed: {output}"); }
    }
}
