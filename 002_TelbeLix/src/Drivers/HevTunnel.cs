using System.Diagnostics;
using TelbeLix.Net;

namespace TelbeLix.Drivers;

/// <summary>
/// hev-socks5-tunnel: turns the local SOCKS port the proxy engines listen on into the
/// <see cref="AdapterName"/> adapter. One for the service, left up across node switches, so a
/// failover or a restart of the engines does not take the adapter and its routes away.
/// </summary>
internal sealed class HevTunnel
{
    public const string AdapterName = "GARSATOR";

    public static HevTunnel Shared { get; } = new();

    private readonly SemaphoreSlim gate = new(1, 1);
    private ProcessJob? job;
    private Process? process;
    private int port;

    /// <summary>The adapter went away by itself, with why.</summary>
    public event Action<string>? Died;

    private static string Folder => Machine.Sub("hev");
    private static string Config => Path.Combine(Folder, "hev.yml");

    /// <summary>The adapter in front of <paramref name="socksPort"/>, started if it is not up; its interface index.</summary>
    public async Task<int> EnsureUpAsync(int socksPort, CancellationToken cancel)
    {
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            if (process is { HasExited: false } && port == socksPort && NetConfig.AdapterIndex(AdapterName) is { } up)
                return up;
            Retire();
            // The engines' SOCKS inbound with UDP listens on IPv6 loopback (XrayConfigBuilder.SocksListen).
            await File.WriteAllTextAsync(Config, $"""
                tunnel:
                  name: {AdapterName}
                  mtu: 8500
                  ipv4: 198.18.0.1
                socks5:
                  port: {socksPort}
                  address: '::1'
                  udp: 'udp'
                """, cancel).ConfigureAwait(false);
            job = new ProcessJob();
            var started = Engine.Launch(job, "hev-socks5-tunnel.exe", "hev", Folder, OnExited, Config);
            process = started;
            port = socksPort;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            int? index;
            while ((index = NetConfig.AdapterIndex(AdapterName)) is null)
            {
                if (started.HasExited)
                    throw new TunnelException($"hev: the adapter did not start ({Engine.ExitCode(started)})");
                if (DateTime.UtcNow > deadline)
                    throw new TunnelException("hev: the adapter did not come up");
                await Task.Delay(100, cancel).ConfigureAwait(false);
            }
            return index.Value;
        }
        catch
        {
            Retire();
            throw;
        }
        finally { gate.Release(); }
    }

    private void OnExited(Process exited)
    {
        if (exited != process) return;
        Machine.Log($"[hev] exited ({Engine.ExitCode(exited)})");
        Died?.Invoke("hev: the adapter stopped");
    }

    /// <summary>Ends the current adapter; its exit is not reported.</summary>
    private void Retire()
    {
        process = null;
        job?.Dispose();
        job = null;
    }
}
