namespace Garsator.Core.Watchdog;

/// <summary>
/// The watchdog state published to clients. <see cref="Wire"/> gives a state's lowercase wire name.
/// </summary>
public sealed record WatchdogStatus(
    string NodeAddress,
    string ServerName,
    int Failovers = 0,
    WatchdogState State = WatchdogState.Healthy,
    bool Degraded = false,
    string? LastReason = null,
    bool Offline = false,
    bool NetworkBlamed = false)
{
    /// <summary>
    /// Lowercases the enum member name, so renaming a WatchdogState member changes the wire name
    /// clients see.
    /// </summary>
    public static string Wire(WatchdogState s) => s.ToString().ToLowerInvariant();
}

/// <summary>The platform seam a concrete watchdog supplies: its check path, plus (failover only) reconfigure.</summary>
public interface IWatchdogDriver
{
    /// <summary>
    /// The interval between health checks, in seconds, matching the seconds used by the environment
    /// clocks.
    /// </summary>
    double CheckInterval { get; }

    /// <summary>Prove the platform path works at all.</summary>
    Task<bool> SelfCheckAsync(CancellationToken cancel);

    /// <summary>Whether a failing check from this platform's probe can be trusted.</summary>
    bool ProbeTrusted { get; }

    Task<HealthVerdict> CheckAsync(string node, CancellationToken cancel);

    /// <summary>Erase past connection failures. Best-effort.</summary>
    Task ResetHealthAsync();

    // Failover-capable drivers:
    Task ApplyAsync(FailoverCredentials credentials, CancellationToken cancel);
    /// <summary>
    /// Confirms the path works after ApplyAsync has installed new credentials.
    /// </summary>
    Task<bool> VerifyAsync(CancellationToken cancel);

    /// <summary>
    /// True for platforms whose path is restarted on a network change; <c>false</c> (the default) leaves the
    /// path alone.
    /// </summary>
    bool RestartsOnNetworkChange => false;

    /// <summary>Tear the path down and connect from scratch (restart-capable drivers only).</summary>
    Task RestartAsync(CancellationToken cancel) => Task.CompletedTask;

    /// <summary>
    /// The byte counters for the tunnel, as <c>(received, sent)</c>. Optional: a driver with no counter to read
    /// answers <c>null</c>.
    /// </summary>
    (ulong Received, ulong Sent)? Traffic => null;
}

/// <summary>
/// The platform policy: how this watchdog asks for credentials and reports attempts.
/// </summary>
public interface IWatchdogBackend
{
    /// <summary>
    /// Whether this watchdog may fail over at all.
    /// </summary>
    bool CanFailover { get; }

    /// <summary>Internet reachability for the stall/recovery classification.</summary>
    Task<bool> InternetReachableAsync(CancellationToken cancel);

    /// <summary>Next credentials, excluding the given nodes.</summary>
    Task<FailoverCredentials> RequestCredentialsAsync(IReadOnlyList<string> exclude, CancellationToken cancel);

    /// <summary>Submit the attempt outcome / notify.</summary>
    void Report(AttemptReport attempt);

    /// <summary>
    /// Whether the cloud can currently see the device. Optional, defaulting to online.
    /// </summary>
    Task<bool> DeviceOnlineAsync(CancellationToken cancel) => Task.FromResult(true);
}

/// <summary>
/// The watchdog's only window on the outside world: clock, sleep, network state, publishing and logging.
/// Each member can be replaced at construction.
/// </summary>
public sealed class WatchdogEnvironment
{
    /// <summary>
    /// Unix wall-clock time in fractional seconds; 1,700,000,000,500 ms gives 1700000000.5. It can
    /// jump when the system clock is set, so it suits timestamps, not interval timing.
    /// </summary>
    public Func<double> Now { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    /// <summary>
    /// Monotonic seconds since system start, from a 64-bit tick count that will not wrap in
    /// practice. Measure elapsed intervals with this rather than Now.
    /// </summary>
    public Func<double> Awake { get; init; } = () => Environment.TickCount64 / 1000.0;
    /// <summary>
    /// Negative durations are clamped to zero because Task.Delay throws on negative spans other
    /// than infinite. Cancellation surfaces as a cancelled task.
    /// </summary>
    public Func<double, CancellationToken, Task> Sleep { get; init; } = (s, c) => Task.Delay(TimeSpan.FromSeconds(Math.Max(0, s)), c);
    public Func<bool> NetworkAvailable { get; init; } = () => true;
    public Action<WatchdogStatus> Publish { get; init; } = _ => { };
    public Action<string> Disconnect { get; init; } = _ => { };
    public Action<string> Log { get; init; } = _ => { };
    /// <summary>
    /// Null means no battery reading is available, which is the default.
    /// </summary>
    public Func<BatteryReading?> Battery { get; init; } = () => null;
}
