/*
 * Exercises WireGuardHealth on timed counter samples and on probe results. It also exercises
 * WorkerApi's ping against a loopback server and against a listener that never answers. Each
 * health test feeds samples into one object in time order, so every verdict depends on the samples
 * before it.
 */
using System.Net;
using System.Net.Sockets;
using Garsator.Core.Watchdog;
using Garsator.Tests.Support;
using TelbeLix.Watchdog;

namespace Garsator.Tests.Service;

public class WatchdogTests
{
    /// <summary>
    /// Builds a sample at time t from the received and sent byte counts and the last handshake time
    /// in seconds.
    /// </summary>
    private static WireGuardHealth.Sample At(double t, ulong rx, ulong tx, long handshake) => new(t, new WireGuardStats(rx, tx, handshake));

    [Fact]
    public void CountersProveTheTunnelOrItsDeath()
    {
        // The first sample only sets a baseline. Received bytes rising at 1020 then prove the
        // tunnel.
        var health = new WireGuardHealth(null);
        Assert.Equal(HealthVerdict.Unknown, health.Add(At(1000, 100, 100, 990)));
        Assert.Equal(HealthVerdict.Healthy, health.Add(At(1020, 200, 150, 990)));
        // Sending with nothing back, but the handshake is fresh: no verdict yet.
        Assert.Equal(HealthVerdict.Unknown, health.Add(At(1040, 200, 300, 1030)));
        // Still silent 60 s after the last bytes came in, and the handshake 180 s old: dead.
        Assert.Equal(HealthVerdict.Dead(WireGuardHealth.StaleReason), health.Add(At(1210, 200, 400, 1030)));
        // Counters that went back are a restarted tunnel: a new baseline.
        Assert.Equal(HealthVerdict.Unknown, health.Add(At(1230, 10, 10, 1225)));
        // Idle, nothing sent: no verdict even with a stale handshake.
        Assert.Equal(HealthVerdict.Unknown, health.Add(At(1500, 10, 10, 1225)));
    }

    [Fact]
    public void ProbesAreSuspectUntilTrustedThenDead()
    {
        var health = new WireGuardHealth(null);
        // One failed probe gives no verdict and schedules a recheck. A second failure, before any
        // probe has passed, only makes the node suspect.
        Assert.Equal(HealthVerdict.Unknown, health.AddProbe(ProbeResult.Failed, 10));
        Assert.Equal(ProbeHealth.Recheck, health.NextProbeIn(15));
        Assert.Equal(HealthVerdict.Suspect(ProbeHealth.UnusableReason), health.AddProbe(ProbeResult.Failed, 15));
        // A passing probe makes probes trusted, and Reset keeps that trust, so two failures
        // afterwards mean dead.
        Assert.Equal(HealthVerdict.Healthy, health.AddProbe(ProbeResult.Ok, 20));
        Assert.True(health.ProbeTrusted);
        health.Reset();
        Assert.True(health.ProbeTrusted);
        health.AddProbe(ProbeResult.Failed, 30);
        Assert.Equal(HealthVerdict.Dead(ProbeHealth.Reason), health.AddProbe(ProbeResult.Failed, 35));
        // A Move answer ends the lease whatever came before it.
        Assert.Equal(HealthVerdict.Dead(HealthVerdict.LeaseEnd), health.AddProbe(ProbeResult.Move, 40));
    }

    [Fact]
    public async Task PingTellsAnAnswerAMoveAndNoAnswerApart()
    {
        // Node n2 is told to move, and every other request gets 503.
        using var server = new LoopbackHttp(request => request.QueryString["node"] == "n2"
            ? LoopbackHttp.Text(200, """{"move":true}""")
            : LoopbackHttp.Text(503, "busy"));
        // A 503 still counts as Ok for Ping, and Ok returns true for it as well.
        Assert.Equal(ProbeResult.Ok, await WorkerApi.Ping(new HttpClientHandler(), new Uri(server.Base, "api/ping?node=n1"), 5, default));
        Assert.Equal(ProbeResult.Move, await WorkerApi.Ping(new HttpClientHandler(), new Uri(server.Base, "api/ping?node=n2"), 5, default));
        Assert.True(await WorkerApi.Ok(new HttpClientHandler(), new Uri(server.Base, "api/ping"), 5, default));

        // A server that takes the connection and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener takes connections into its backlog but never replies, so the ping gives up
        // after half a second.
        silent.Start();
        var mute = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/ping");
        Assert.Equal(ProbeResult.Failed, await WorkerApi.Ping(new HttpClientHandler(), mute, 0.5, default));
        // Once stopped, connections are refused and Ok returns false.
        silent.Stop();
        Assert.False(await WorkerApi.Ok(new HttpClientHandler(), mute, 2, default));
    }
}
