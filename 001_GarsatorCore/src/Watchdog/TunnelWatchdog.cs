namespace Garsator.Core.Watchdog;

/// <summary>
/// Presses Connect before the user has to, by detecting the tunnel going dead.
///
/// The watchdog tests the only thing that matters, an end-to-end request through the
/// tunnel, and fails over to another node when the current one is dead. A network change
/// restarts the connection to the same node once the network has settled.
///
/// The detection and recovery live here and nowhere else, and the tunnel core is decided
/// with an injected <see cref="IWatchdogDriver"/>. A new platform only has to provide a
/// driver and its environment.
/// </summary>
public sealed class TunnelWatchdog
{
    /// <summary>
    /// Times are in seconds, the unit of env.Now(). Suspect verdicts escalate to dead after 180 s,
    /// blame turns into offline after 45 s awake, and a network change is waited out for 2 s.
    /// </summary>
    public const double SuspectNotifyAfter = 180;
    public const double OfflineAfter = 45;
    public const double NetworkSettle = 2;
    public const string RestartFailedReason = "restart_failed";

    private readonly IWatchdogDriver driver;
    private readonly IWatchdogBackend backend;
    private readonly WatchdogEnvironment env;
    private readonly FailoverPolicy policy;
    /// <summary>
    /// One turn serialises the self-check, ticks, restarts and the failover that follows them.
    /// </summary>
    private readonly SemaphoreSlim turn = new(1, 1);
    private readonly List<string> failedNodes = new();
    private readonly HashSet<string> droppedReported = new();
    /// <summary>
    /// Guards networkChangedAt, networkChanges, restart and restartWanted.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Unlike run, this is never recreated: once cancelled, no later network change starts a
    /// restart.
    /// </summary>
    private readonly CancellationTokenSource stopped = new();

    private WatchdogStatus status;
    private double nodeSince;
    private double? probeFailingSince;
    private double? networkBlamedSince;
    private bool selfCheckFailed;
    private CancellationTokenSource? run;
    private double? networkChangedAt;
    private int networkChanges;
    private Task? restart;
    private bool restartWanted;

    public TunnelWatchdog(IWatchdogDriver driver, IWatchdogBackend backend,
        WatchdogEnvironment env, string? nodeAddress, string? serverName,
        FailoverPolicy? policy = null)
    {
        this.driver = driver;
        this.backend = backend;
        this.env = env;
        this.policy = policy ?? new FailoverPolicy();
        status = new WatchdogStatus(nodeAddress, serverName, 0, WatchdogState.Healthy,
            false, null, false, false);
        nodeSince = env.Now();
        // Traffic is read through the delegate each time it is needed, not copied here.
        Report = new ConnectionReport(env.Now, nodeAddress, () => driver.Traffic, env.Battery);
    }

    public WatchdogStatus Status => status;

    /// <summary>The record of how this lease actually went.</summary>
    public ConnectionReport Report { get; }

    /// <summary>Nodes that failed on this lease, in order, that failover will not ask for again.</summary>
    public IReadOnlyList<string> ExcludedNodes => failedNodes;

    public void Start()
    {
        if (run != null) return;
        run = new CancellationTokenSource();
        var cancel = run.Token;
        Publish();
        // Self-check first, under the turn like ticks and restarts, then each tick follows a full
        // CheckInterval. Any error other than cancellation ends the loop after one log line.
        _ = Task.Run(async () =>
        {
            try
            {
                await turn.WaitAsync(cancel).ConfigureAwait(false);
                try { await RunSelfCheckAsync(cancel).ConfigureAwait(false); }
                finally { turn.Release(); }
                while (!cancel.IsCancellationRequested)
                {
                    await env.Sleep(driver.CheckInterval, cancel).ConfigureAwait(false);
                    await TickAsync(cancel).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { env.Log("watchdog: stopped on an error: " + ex.GetType().Name + ": " + ex.Message); }
        }, CancellationToken.None);
    }

    public void Stop()
    {
        run?.Cancel();
        run = null;
        stopped.Cancel();
    }

    public async Task ResetHealthAsync()
    {
        await driver.ResetHealthAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The phone reported a network change. The health record is reset and, where the
    /// driver restarts on a network change, the connection to the same node is restarted
    /// once the network has settled.
    /// </summary>
    public async Task NetworkChangedAsync()
    {
        CancellationToken cancel;
        Task starter;
        lock (gate)
        {
            // Recorded before the health reset, so a tick whose probe is in flight sees the count
            // move and discards its verdict.
            networkChangedAt = env.Now();
            networkChanges++;
            Report.NetworkChanged();
        }
        await driver.ResetHealthAsync().ConfigureAwait(false);
        lock (gate)
        {
            if (!driver.RestartsOnNetworkChange || stopped.IsCancellationRequested)
                return;
            // Set even when a restart is already running. That loop picks the flag up, so several
            // quick changes merge into one restart.
            restartWanted = true;
            if (restart != null)
                return;
            cancel = stopped.Token;
            // The task is stored while still holding the gate, so a tick that takes the turn
            // afterwards already sees a restart running and stands aside.
            restart = starter = Task.Run(() => RestartAfterNetworkChange(cancel), CancellationToken.None);
        }
        // Only the caller that started the restart waits for it. Callers that find one running
        // return at once.
        await starter.ConfigureAwait(false);
    }

    private async Task RestartAfterNetworkChange(CancellationToken cancel)
    {
        try
        {
            while (true)
            {
                var failed = false;
                while (TakeRestartWanted())
                {
                    await env.Sleep(NetworkSettle, cancel).ConfigureAwait(false);
                    // Each change during the settle sets the flag again and starts a new 2 s wait.
                    // With no network the restart is skipped, and failed is cleared so only the
                    // outcome of the last attempt can lead to failover.
                    if (Volatile.Read(ref restartWanted) || !env.NetworkAvailable())
                    {
                        failed = false;
                        continue;
                    }
                    await turn.WaitAsync(cancel).ConfigureAwait(false);
                    try
                    {
                        failed = !await RestartOnSameNode(cancel).ConfigureAwait(false);
                        Report.Restarted(!failed);
                    }
                    finally { turn.Release(); }
                }
                // A restart that finally failed counts as a dead node only once the probe is
                // trusted.
                if (failed && driver.ProbeTrusted)
                {
                    await turn.WaitAsync(cancel).ConfigureAwait(false);
                    try { await HandleDead(RestartFailedReason, cancel).ConfigureAwait(false); }
                    finally { turn.Release(); }
                }
                // Checked under the gate because a change arriving after the inner loop ended set
                // restartWanted but started no task while restart was non-null. Clearing restart
                // in the same lock means no change is lost.
                lock (gate)
                {
                    if (!restartWanted || cancel.IsCancellationRequested)
                    {
                        restart = null;
                        return;
                    }
                }
            }
        }
        catch
        {
            // Cleared on cancellation or error too; otherwise every later tick would return early
            // at the restart check.
            lock (gate) restart = null;
            throw;
        }
    }

    private bool TakeRestartWanted()
    {
        lock (gate)
        {
            if (!restartWanted)
                return false;
            restartWanted = false;
            return true;
        }
    }

    private async Task<bool> RestartOnSameNode(CancellationToken cancel)
    {
        var node = status.NodeAddress ?? "?";
        env.Log("watchdog: network changed; restarting the connection to " + node);
        // Cancellation propagates; any other error counts as a failed restart.
        try { await driver.RestartAsync(cancel).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            env.Log("watchdog: restart on " + node + " failed: " + ex.Message);
            return false;
        }
        // Verification starts from a fresh health record.
        await driver.ResetHealthAsync().ConfigureAwait(false);
        if (!await driver.VerifyAsync(cancel).ConfigureAwait(false))
        {
            env.Log("watchdog: " + node + " did not come back after the restart");
            return false;
        }
        env.Log("watchdog: " + node + " forwards again on the new network");
        if (EndBlame()) Publish();
        return true;
    }

    /// <summary>
    /// The start-up check. A probe that works proves the tunnel. A probe that fails while
    /// the API cannot be reached directly either is inconclusive and the device's network
    /// is checked. A probe that fails while the API is reachable marks the probe unusable,
    /// keeps the state degraded and treats the node as dead. The caller holds the turn.
    /// </summary>
    public async Task RunSelfCheckAsync(CancellationToken cancel)
    {
        if (!env.NetworkAvailable())
        {
            BlameNetwork();
            return;
        }
        if (await driver.SelfCheckAsync(cancel).ConfigureAwait(false))
        {
            Report.Working();
            env.Log("watchdog: self-check ok, the end-to-end probe works");
            return;
        }
        // A cancelled check is read as unreachable, but BlameDeviceNetwork then returns without
        // blaming anything.
        var reachable = !cancel.IsCancellationRequested && await backend.InternetReachableAsync(cancel).ConfigureAwait(false);
        if (!reachable)
        {
            env.Log("watchdog: self-check inconclusive (probe failed, API unreachable directly too)");
            await BlameDeviceNetwork(cancel).ConfigureAwait(false);
            return;
        }
        env.Log("watchdog: probe_unusable: the end-to-end probe never succeeded at start while the API is reachable directly; degraded");
        // Degraded holds only while the driver does not trust the probe; see SyncDegraded.
        selfCheckFailed = true;
        SyncDegraded();
        await HandleDead(ProbeHealth.UnusableReason, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// One detection cycle. Calls are serialised with the start-up check and the restart
    /// after a network change, which take the same turn.
    /// </summary>
    public async Task TickAsync(CancellationToken cancel = default)
    {
        await turn.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            int changes;
            lock (gate)
            {
                // While a network-change restart is running, the tick leaves recovery to it.
                if (restart != null)
                    return;
                changes = networkChanges;
            }
            if (!env.NetworkAvailable())
            {
                // A check with no verdict is recorded while the device has no network.
                Report.Check(null);
                await driver.ResetHealthAsync().ConfigureAwait(false);
                BlameNetwork();
                return;
            }
            var verdict = await driver.CheckAsync(status.NodeAddress, cancel).ConfigureAwait(false);
            bool switching;
            // The counter was read before the probe started, so any change since then means this
            // verdict was taken on the network being left.
            lock (gate) switching = changes != networkChanges;
            if (switching)
            {
                // The network changed while the probe was in flight, so what it saw belongs
                // to the network being left: a success would write 'healthy -> true' for a
                // tunnel that never carried a byte on this one, and a death would initiate a
                // failover and spend the attempt budget on the network's account.
                await driver.ResetHealthAsync().ConfigureAwait(false);
                return;
            }
            // Unknown verdicts are not recorded.
            if (verdict.Kind != HealthKind.Unknown) Report.Check(verdict.Kind == HealthKind.Healthy);
            // Runs on every check, so a probe the driver has come to trust clears the degraded
            // state.
            SyncDegraded();
            switch (verdict.Kind)
            {
                case HealthKind.Healthy:
                    probeFailingSince = null;
                    var cleared = EndBlame();
                    if (status.State != WatchdogState.Healthy)
                        Recovered();
                    else if (cleared)
                        Publish();
                    break;
                case HealthKind.Suspect:
                    await HandleSuspect(verdict.Reason, cancel).ConfigureAwait(false);
                    break;
                case HealthKind.Dead:
                    await HandleDead(verdict.Reason, cancel).ConfigureAwait(false);
                    break;
                // Unknown: the device could not tell, so nothing changes either way.
            }
        }
        finally { turn.Release(); }
    }

    private void SyncDegraded()
    {
        var degraded = selfCheckFailed && !driver.ProbeTrusted;
        // Once the probe is trusted, whatever the start-up check concluded is void, so the
        // flag is cleared rather than held for the rest of the session.
        if (!degraded) selfCheckFailed = false;
        if (status.Degraded == degraded) return;
        status = status with { Degraded = degraded };
        if (!degraded)
            env.Log("watchdog: the end-to-end probe works after all; no longer degraded");
        Publish();
    }

    private async Task HandleSuspect(string reason, CancellationToken cancel)
    {
        // The clock starts at the first suspect verdict. Only a healthy verdict or a successful
        // switch clears it, so once past 180 s every further suspect verdict goes straight to
        // HandleDead. Example: suspect at t=100 and still suspect at t=280 escalates.
        var since = probeFailingSince ?? env.Now();
        probeFailingSince = since;
        if (env.Now() - since < SuspectNotifyAfter) return;
        env.Log($"watchdog: the probe has failed for {(int)(env.Now() - since)} s and has never worked on this tunnel");
        await HandleDead(reason, cancel).ConfigureAwait(false);
    }

    private async Task HandleDead(string reason, CancellationToken cancel)
    {
        // A dead node and a dead network take the same watchdog path to detect; from the
        // device's own connection the API tells them apart. Failing over while the device
        // itself is offline would exclude nodes that are fine.
        if (reason != HealthVerdict.LeaseEnd && !await backend.InternetReachableAsync(cancel).ConfigureAwait(false))
        {
            Report.NetworkBlamed();
            env.Log("watchdog: node looks dead (" + reason + ") but the API is unreachable directly; blaming the network, not the node");
            await driver.ResetHealthAsync().ConfigureAwait(false);
            await BlameDeviceNetwork(cancel).ConfigureAwait(false);
            return;
        }
        if (EndBlame()) Publish();
        var deadAt = env.Now();
        Report.Dead(reason);
        status = status with { LastReason = reason };
        if (status.NodeAddress is { } dead)
        {
            if (!failedNodes.Contains(dead)) failedNodes.Add(dead);
            // One drop report per node. Nodes that failed verification are added as well, so they
            // never get a later drop report.
            if (droppedReported.Add(dead))
                backend.Report(new AttemptReport(dead, "drop", false, reason + " " + NetworkAge, MsSince(nodeSince)));
        }
        env.Log($"watchdog: node {status.NodeAddress ?? "?"} is dead ({reason}); excluded so far: {failedNodes.Count}");
        if (!backend.CanFailover)
        {
            BecomeStuck("no failover for this tunnel");
            return;
        }
        // Checked before entering Recovering, so Recovering is never published when no attempt is
        // allowed.
        if (!policy.CanAttempt(env.Now()))
        {
            BecomeStuck($"failover limit reached ({policy.MaxAttempts} in {(int)policy.Window} s)");
            return;
        }
        status = status with { State = WatchdogState.Recovering };
        Publish();
        var switched = false;
        while (!switched && !cancel.IsCancellationRequested && policy.CanAttempt(env.Now()))
        {
            // The backoff also comes before the first attempt.
            await env.Sleep(policy.NextBackoff, cancel).ConfigureAwait(false);
            if (cancel.IsCancellationRequested) break;
            policy.RecordAttempt(env.Now());
            switched = await AttemptFailover(cancel).ConfigureAwait(false);
            if (switched) policy.RecordSuccess();
            else policy.RecordFailure();
            Report.Switched(switched, deadAt);
        }
        if (switched)
        {
            probeFailingSince = null;
            EndBlame();
            status = status with { State = WatchdogState.Healthy };
            Publish();
        }
        else if (!cancel.IsCancellationRequested)
        {
            BecomeStuck($"no working node after {policy.ConsecutiveFailures} attempt(s)");
        }
        // Reached only after the failover loop, so the next tick judges whichever node is current
        // from a fresh record.
        await driver.ResetHealthAsync().ConfigureAwait(false);
    }

    private async Task<bool> AttemptFailover(CancellationToken cancel)
    {
        var started = env.Now();
        FailoverCredentials credentials;
        // The failed nodes go with the request so the backend does not hand them out again.
        try { credentials = await backend.RequestCredentialsAsync(failedNodes, cancel).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            env.Log("watchdog: credentials request failed: " + ex.Message);
            return false;
        }
        var node = credentials.NodeAddress;
        try { await driver.ApplyAsync(credentials, cancel).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            env.Log("watchdog: could not switch to " + node + ": " + ex.Message);
            if (!failedNodes.Contains(node)) failedNodes.Add(node);
            backend.Report(new AttemptReport(node, "tunnel", false, ex.Message, MsSince(started)));
            return false;
        }
        // The status names the new node before verification, so after a failed verify it still
        // names that node until the next attempt.
        status = status with { NodeAddress = node, ServerName = credentials.ServerName };
        Report.Moved(node);
        // Restarted so drop reports measure time spent on this node only.
        nodeSince = env.Now();
        // The switch only counts once the new node answers: a node that does not forward
        // is a failed attempt, not a working tunnel.
        await driver.ResetHealthAsync().ConfigureAwait(false);
        if (!await driver.VerifyAsync(cancel).ConfigureAwait(false))
        {
            env.Log("watchdog: " + node + " did not pass verification");
            if (!failedNodes.Contains(node)) failedNodes.Add(node);
            droppedReported.Add(node);
            backend.Report(new AttemptReport(node, "verify", false, "no traffic after switch", MsSince(started)));
            Publish();
            return false;
        }
        status = status with { Failovers = status.Failovers + 1 };
        env.Log($"watchdog: switched to {node} (failover #{status.Failovers})");
        backend.Report(new AttemptReport(node, "tunnel", true, null, MsSince(started)));
        return true;
    }

    private void BecomeStuck(string why)
    {
        // Reports and logs only once per stuck episode.
        if (status.State == WatchdogState.Stuck) return;
        // A tunnel whose probe has never been proven is the "VPN on but working nowhere"
        // state, so it is disconnected rather than left standing.
        if (!driver.ProbeTrusted)
        {
            env.Log("watchdog: giving up: " + why + ", and the probe has never worked on this tunnel. Disconnecting.");
            Report.GaveUp();
            // The watchdog stops before the disconnect, so neither the loop nor a network-change
            // restart acts on the closing tunnel.
            Stop();
            env.Disconnect("the tunnel never worked: " + why);
            return;
        }
        env.Log("watchdog: stuck: " + why + ". Tunnel stays up.");
        Report.Stuck();
        status = status with { State = WatchdogState.Stuck };
        Publish();
    }

    /// <summary>
    /// Asks whether the device itself is online: if it is, any blame on the network ends;
    /// if not, the network is blamed.
    /// </summary>
    private async Task BlameDeviceNetwork(CancellationToken cancel)
    {
        if (cancel.IsCancellationRequested) return;
        if (await backend.DeviceOnlineAsync(cancel).ConfigureAwait(false)) { if (EndBlame()) Publish(); }
        else BlameNetwork();
    }

    private void BlameNetwork()
    {
        // Awake time, so time asleep does not count toward OfflineAfter. Example: blamed at awake
        // 10 s and still blamed at 55 s gives offline. Offline stays set until EndBlame.
        var now = env.Awake();
        var since = networkBlamedSince ?? now;
        networkBlamedSince = since;
        var offline = status.Offline || now - since >= OfflineAfter;
        // Publishes only on the first blame or on the change to offline.
        if (status.NetworkBlamed && offline == status.Offline) return;
        // The offline line carries the length of the outage so far.
        env.Log(offline
            ? $"watchdog: no network for {(int)(now - networkBlamedSince!.Value)} s awake"
            : "watchdog: the PC's own network is blamed");
        status = status with { NetworkBlamed = true, Offline = offline };
        Publish();
    }

    private bool EndBlame()
    {
        // The timer is cleared even when nothing was blamed. The return value says whether the
        // status changed, and the caller decides whether to publish.
        networkBlamedSince = null;
        if (!status.NetworkBlamed) return false;
        status = status with { NetworkBlamed = false, Offline = false };
        return true;
    }

    private void Recovered()
    {
        env.Log("watchdog: node " + (status.NodeAddress ?? "?") + " forwards again");
        status = status with { State = WatchdogState.Healthy };
        policy.RecordSuccess();
        Publish();
    }

    private void Publish() => env.Publish(status);

    /// <summary>
    /// Clamped at zero if the clock steps back. Example: 1.25 s gives 1250.
    /// </summary>
    private int MsSince(double start) => (int)(Math.Max(0, env.Now() - start) * 1000);

    /// <summary>
    /// Seconds since the last network change, appended to drop reasons so that a drop
    /// right after a network change can be told apart from one on a settled network.
    /// </summary>
    private string NetworkAge
    {
        get
        {
            // Truncated to whole seconds. Example: a drop 3.7 s after a change reads "net=3".
            lock (gate) return networkChangedAt is { } t
                ? "net=" + (int)Math.Max(0, env.Now() - t)
                : "net=none";
        }
    }
}
