namespace TelbeLix.Watchdog;

using Garsator.Core.Watchdog;
using TelbeLix.Drivers;

/// What the watchdog steers with the AmneziaWG driver.
///
/// Health comes from probes sent through the tunnel and from the tunnel's own traffic counters.
/// Where the counters are not readable, the counter-based health is reset and the check reports
/// nothing from them.
internal sealed class AmneziaWgWatchdogDriver(
    WorkerApi api,
    Func<FailoverCredentials, CancellationToken, Task> apply) : IWatchdogDriver
{
    /// How often the traffic counters are read.
    const double SampleInterval = 20;
    /// How often the tunnel is probed.
    const double ProbeInterval = 15;
    /// How long to wait after the tunnel goes up before a probe may tell it how it is doing.
    const double FirstProbeDelay = 8;
    /// <summary>
    /// Seconds a regular tunnel probe may take before it counts as failed.
    /// </summary>
    const double ProbeTimeout = 6;

    /// Settling window, and a short breather between the immediate self-check's probes.
    const double SelfCheckDelay = 3;
    /// <summary>
    /// Gap between self-check rounds: up to three probes of 2.5 s each separated by 1.5 s, after a
    /// 3 s delay.
    /// </summary>
    const double SelfCheckPause = 1.5;
    const double SelfCheckTimeout = 2.5;
    /// How long to wait for the new tunnel's handshake.
    const double VerifyTimeout = 20;
    /// <summary>
    /// Handshake is polled every half second, so VerifyAsync gives up about 20 s after it starts.
    /// </summary>
    const double HandshakePoll = 0.5;
    const double VerifyPause = 2;
    const int SelfCheckRounds = 3;
    const int VerifyProbes = 2;

    private readonly object gate = new();
    private readonly WireGuardHealth health = new(null);
    /// <summary>
    /// First sample and probe are one full interval out, not immediate, when the driver is created.
    /// </summary>
    private double nextSampleAt = Now() + SampleInterval;
    private double nextProbeAt = Now() + ProbeInterval;
    private bool statsSeen;

    static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public double CheckInterval
    {
        get
        {
            lock (gate)
            {
                // Seconds until the sooner of the next sample or probe, never below 1 so the
                // caller never spins.
                return Math.Max(1, Math.Min(nextSampleAt, nextProbeAt) - Now());
            }
        }
    }

    public bool ProbeTrusted
    {
        get
        {
            lock (gate)
            {
                return health.ProbeTrusted;
            }
        }
    }

    public (ulong Received, ulong Sent)? Traffic
    {
        get
        {
            // Read without the gate because it touches only the driver, not the health state.
            var stats = AmneziaWgDriver.Stats();
            if (stats is not { } s)
                return null;
            return (s.RxBytes, s.TxBytes);
        }
    }

    public async Task<bool> SelfCheckAsync(CancellationToken cancel)
    {
        await Task.Delay(TimeSpan.FromSeconds(SelfCheckDelay), cancel).ConfigureAwait(false);
        for (var round = 0; round < SelfCheckRounds; round++)
        {
            if (round > 0)
                await Task.Delay(TimeSpan.FromSeconds(SelfCheckPause), cancel).ConfigureAwait(false);
            if (await Probe(SelfCheckTimeout, cancel).ConfigureAwait(false))
            {
                RecordProbe(ProbeResult.Ok);
                return true;
            }
        }
        RecordProbe(ProbeResult.Failed);
        return false;
    }

    public async Task<HealthVerdict> CheckAsync(string node, CancellationToken cancel)
    {
        var verdict = HealthVerdict.Unknown;
        bool due;
        lock (gate)
            due = Now() >= nextProbeAt - 0.5;
        if (due)
        {
            var result = await WorkerApi.Ping(api.ThroughTunnel(), api.PingUrl(node), ProbeTimeout, cancel).ConfigureAwait(false);
            verdict = RecordProbe(result);
            // A dead verdict from the probe is returned at once; the counters are not read.
            if (verdict.Kind == HealthKind.Dead)
                return verdict;
        }

        var now = Now();
        lock (gate)
        {
            if (now < nextSampleAt - 0.5)
                return verdict;
            // The next sample time is claimed inside the lock before the slow counter read.
            nextSampleAt = now + SampleInterval;
        }

        var stats = AmneziaWgDriver.Stats();
        if (stats is not { } s)
        {
            // Unreadable counters clear the counter history so stale samples never decide a
            // verdict.
            lock (gate)
                health.Reset();
            return HealthVerdict.Unknown;
        }

        if (!statsSeen)
        {
            statsSeen = true;
            Machine.Log("[watchdog] amneziawg counters readable");
        }
        lock (gate)
            return health.Add(new WireGuardHealth.Sample(now, s));
    }

    public Task ResetHealthAsync()
    {
        var now = Now();
        lock (gate)
        {
            health.Reset();
            nextSampleAt = now + SampleInterval;
            // After the tunnel comes up the first probe waits only FirstProbeDelay, sooner than a
            // full interval.
            nextProbeAt = now + FirstProbeDelay;
        }
        return Task.CompletedTask;
    }

    HealthVerdict RecordProbe(ProbeResult result)
    {
        var now = Now();
        lock (gate)
        {
            var verdict = health.AddProbe(result, now);
            // The health state chooses the next probe gap from the base interval.
            nextProbeAt = now + health.NextProbeIn(ProbeInterval);
            return verdict;
        }
    }

    public Task ApplyAsync(FailoverCredentials credentials, CancellationToken cancel) =>
        apply(credentials, cancel);

    public async Task<bool> VerifyAsync(CancellationToken cancel)
    {
        var deadline = Now() + VerifyTimeout;
        while (true)
        {
            var stats = AmneziaWgDriver.Stats();
            // A nonzero last-handshake time means the new tunnel has completed a handshake.
            if (stats is { } s && s.LastHandshakeSec > 0)
                break;
            if (Now() >= deadline)
                return false;
            await Task.Delay(TimeSpan.FromSeconds(HandshakePoll), cancel).ConfigureAwait(false);
        }

        // When probes are not trusted, the handshake alone counts as verified.
        if (!ProbeTrusted)
            return true;
        for (var attempt = 0; attempt < VerifyProbes; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromSeconds(VerifyPause), cancel).ConfigureAwait(false);
            if (await Probe(ProbeTimeout, cancel).ConfigureAwait(false))
            {
                // A successful probe is recorded so the health state sees the new tunnel as
                // reached.
                RecordProbe(ProbeResult.Ok);
                return true;
            }
        }
        return false;
    }

    Task<bool> Probe(double timeout, CancellationToken cancel) =>
        WorkerApi.Ok(api.ThroughTunnel(), api.ProbeUrl, timeout, cancel);
}
