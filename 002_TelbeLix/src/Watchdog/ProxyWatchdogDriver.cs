namespace TelbeLix.Watchdog;

using Garsator.Core.Watchdog;

/// What the watchdog steers with a driver watched on probes alone (<see cref="ProbeHealth"/>): the
/// proxy driver (Xray and Hysteria 2), whose engines restart on new sockets after a network
/// change, and WireGuard, whose tunnel follows the routes itself (no restart). A failover
/// applies the new node through the driver's swap.
internal sealed class ProxyWatchdogDriver(
    WorkerApi api,
    Func<CancellationToken, Task>? restart,
    Func<FailoverCredentials, CancellationToken, Task> apply) : IWatchdogDriver
{
    /// Seconds a regular probe may take before it counts as failed.
    const double ProbeTimeout = 6;
    /// The self-check's and the verification's probes: how many, how long each may take, and the pause between.
    const int Probes = 3;
    const double ShortTimeout = 3;
    const double Pause = 1.5;

    private readonly ProbeHealth health = new();

    public double CheckInterval => health.NextProbeIn(ProbeHealth.CheckInterval);

    public bool ProbeTrusted => health.Trusted;

    public bool RestartsOnNetworkChange => restart is not null;

    public Task<bool> SelfCheckAsync(CancellationToken cancel) => ProbeUntilOk(cancel);

    public async Task<HealthVerdict> CheckAsync(string node, CancellationToken cancel) =>
        health.Record(await WorkerApi.Ping(api.ThroughTunnel(), api.PingUrl(node), ProbeTimeout, cancel).ConfigureAwait(false));

    public Task ResetHealthAsync()
    {
        health.Reset();
        return Task.CompletedTask;
    }

    public Task ApplyAsync(FailoverCredentials credentials, CancellationToken cancel) => apply(credentials, cancel);

    public Task<bool> VerifyAsync(CancellationToken cancel) => ProbeUntilOk(cancel);

    public Task RestartAsync(CancellationToken cancel) => restart?.Invoke(cancel) ?? Task.CompletedTask;

    /// Up to three short probes; the first answer proves the path and is recorded.
    private async Task<bool> ProbeUntilOk(CancellationToken cancel)
    {
        for (var probe = 0; probe < Probes; probe++)
        {
            if (probe > 0) await Task.Delay(TimeSpan.FromSeconds(Pause), cancel).ConfigureAwait(false);
            if (await WorkerApi.Ok(api.ThroughTunnel(), api.ProbeUrl, ShortTimeout, cancel).ConfigureAwait(false))
            {
                health.Record(ProbeResult.Ok);
                return true;
            }
        }
        return false;
    }
}
