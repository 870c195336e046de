using System.ServiceProcess;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;
using TelbeLix.Net;

namespace TelbeLix.Drivers;

/// <summary>
/// WireGuard: the tunnel runs as its own Windows service, <c>TelbeLix.exe /wireguard &lt;conf&gt;</c>
/// (<see cref="WireGuardHost"/>), on a wg-quick file in the service's wireguard folder; the
/// tunnel DLL applies the file's DNS and keeps its own socket on the physical interface.
/// </summary>
internal sealed class WireGuardDriver : ITunnelDriver
{
    public const string TunnelName = "GARSATOR-WG";
    private static string ServiceName => "WireGuardTunnel$" + TunnelName;
    private static string ConfPath => Path.Combine(Machine.Sub("wireguard"), TunnelName + ".conf");

    private volatile bool stopping;
    private Timer? watch;

    public string? Network { get; private set; }
    public event Action<string>? Died;

    public async Task<string> StartAsync(ConnectRequest request, CancellationToken cancel)
    {
        foreach (var library in new[] { "tunnel.dll", "wintun.dll" })
            if (!File.Exists(Path.Combine(Machine.InstallFolder, library)))
                throw new TunnelException("wireguard: not in this build (" + library + " missing)");
        return await Launch(request.Credentials, cancel).ConfigureAwait(false);
    }

    /// <summary>A failover's node: the tunnel service started again on the new credentials; the
    /// node it reached, as <c>address:port</c>.</summary>
    public async Task<string> SwapNodeAsync(JsonObject credentials, CancellationToken cancel)
    {
        if (stopping) throw new TunnelException("wireguard: the tunnel is not up");
        // Waits out a check in flight, so the planned stop is not taken for a death.
        if (watch is not null) await watch.DisposeAsync().ConfigureAwait(false);
        watch = null;
        return await Launch(credentials, cancel).ConfigureAwait(false);
    }

    /// <summary>The credentials' wg-quick file, hosted by its own tunnel service and watched.</summary>
    private async Task<string> Launch(JsonObject credentials, CancellationToken cancel)
    {
        var config = WireGuardRecipe.Build(credentials);
        await CleanUpAfterCrash().ConfigureAwait(false);
        await File.WriteAllTextAsync(ConfPath, config.ToWgQuick(), cancel).ConfigureAwait(false);

        var sc = Machine.System32("sc.exe");
        var exe = Path.Combine(Machine.InstallFolder, "TelbeLix.exe");
        await Must(sc, "create", ServiceName, "binPath=", $"\"{exe}\" /wireguard \"{ConfPath}\"",
                   "type=", "own", "start=", "demand", "depend=", "Nsi/TcpIp",
                   "DisplayName=", "GARSATOR WireGuard tunnel").ConfigureAwait(false);
        await Must(sc, "sidtype", ServiceName, "unrestricted").ConfigureAwait(false);
        await Must(sc, "start", ServiceName).ConfigureAwait(false);
        // Marked for deletion while it runs, so a crash leaves no service behind.
        await Machine.Try(sc, "delete", ServiceName).ConfigureAwait(false);

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (Status() != ServiceControllerStatus.Running || NetConfig.AdapterIndex(TunnelName) is null)
        {
            if (Status() is null or ServiceControllerStatus.Stopped)
                throw new TunnelException("wireguard: the tunnel did not start");
            if (DateTime.UtcNow > deadline)
                throw new TunnelException("wireguard: the tunnel took too long to start");
            await Task.Delay(250, cancel).ConfigureAwait(false);
        }

        watch = new Timer(_ =>
        {
            if (stopping || Status() == ServiceControllerStatus.Running) return;
            watch?.Dispose();
            Machine.Log("[wireguard] tunnel service stopped by itself");
            Died?.Invoke("wireguard: tunnel stopped");
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        Network = HandshakeRecipes.Network(credentials);
        Machine.Log($"[wireguard] up: {config}");
        return config.Endpoint;
    }

    /// <summary>The tunnel DLL follows the default route for its own socket, so a route change asks
    /// nothing of the driver; it is logged for the record.</summary>
    public Task NetworkChangedAsync()
    {
        if (!stopping) Machine.Log("[wireguard] routes changed; the tunnel follows them itself");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        stopping = true;
        watch?.Dispose();
        watch = null;
        await CleanUpAfterCrash().ConfigureAwait(false);
    }

    /// <summary>A tunnel service left running, stopped and deleted, and its conf removed.</summary>
    public static async Task CleanUpAfterCrash()
    {
        await AmneziaWgDriver.StopService(ServiceName).ConfigureAwait(false);
        try { File.Delete(ConfPath); } catch (IOException) { }
    }

    private static ServiceControllerStatus? Status()
    {
        try { using var controller = new ServiceController(ServiceName); return controller.Status; }
        catch (InvalidOperationException) { return null; }
    }

    private static async Task Must(string exe, params string[] args)
    {
        var (code, output) = await Machine.Run(exe, args).ConfigureAwait(false);
        if (code != 0) throw new TunnelException($"wireguard: {args[0]} failed: {output}");
    }
}
