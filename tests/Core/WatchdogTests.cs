/*
 * Drives TunnelWatchdog through fakes of its driver and backend on a clock that moves one second
 * on every read. It then checks the failover, update, alert, drop and local network rules on their
 * own. The driver answers health checks from a queue and records every node it is told to apply.
 * The backend records which nodes each credentials request excludes and hands out n2, n3 and so on
 * in order. The later tests call static parsers and small state machines directly with literal
 * inputs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garsator.Core.Tunnel;
using Garsator.Core.Updates;
using Garsator.Core.Watchdog;

namespace Garsator.Tests.Core;

// Jobs 15-18: watchdog and failover, updates, alerts and drops, the local network guard.
public class WatchdogTests
{
    /// <summary>
    /// Each CheckAsync takes the next queued verdict, and Queue.Dequeue throws on an empty queue,
    /// so a test enqueues what its checks consume. Verifies decides whether a freshly applied node
    /// passes.
    /// </summary>
    private sealed class Driver : IWatchdogDriver
    {
        public Queue<HealthVerdict> Verdicts = new();
        public List<string> Applied = [];
        public bool Verifies = true;
        public double CheckInterval => 1;
        public bool ProbeTrusted => true;
        public Task<bool> SelfCheckAsync(CancellationToken cancel) => Task.FromResult(true);
        public Task<HealthVerdict> CheckAsync(string node, CancellationToken cancel) => Task.FromResult(Verdicts.Dequeue());
        public Task ResetHealthAsync() => Task.CompletedTask;
        public Task ApplyAsync(FailoverCredentials credentials, CancellationToken cancel) { Applied.Add(credentials.NodeAddress); return Task.CompletedTask; }
        public Task<bool> VerifyAsync(CancellationToken cancel) => Task.FromResult(Verifies);
    }

    private sealed class Backend : IWatchdogBackend
    {
        public bool Reachable = true;
        public List<IReadOnlyList<string>> Asked = [];
        public List<AttemptReport> Reports = [];
        public bool CanFailover => true;
        public Task<bool> InternetReachableAsync(CancellationToken cancel) => Task.FromResult(Reachable);
        /// <summary>
        /// The exclude list is copied before it is stored. The reply then names node n followed by
        /// the count plus one, so the first request gives n2 and the second n3.
        /// </summary>
        public Task<FailoverCredentials> RequestCredentialsAsync(IReadOnlyList<string> exclude, CancellationToken cancel)
        {
            Asked.Add([.. exclude]);
            return Task.FromResult(FailoverCredentials.From(JsonNode.Parse($$"""{"credentials":{"k":1},"server":{"address":"n{{Asked.Count + 1}}","name":"City"},"connectId":"c2"}"""))!);
        }
        public void Report(AttemptReport attempt) => Reports.Add(attempt);
    }

    private static (TunnelWatchdog, Driver, Backend, List<WatchdogStatus>) Watchdog()
    {
        var (driver, backend, published) = (new Driver(), new Backend(), new List<WatchdogStatus>());
        var clock = 1000.0;
        // Every Now call adds one to the clock, so time always rises. Sleep completes at once, so
        // backoffs cost nothing, and Publish collects each status in order.
        var env = new WatchdogEnvironment { Now = () => clock += 1, Sleep = (_, _) => Task.CompletedTask, Publish = published.Add };
        return (new TunnelWatchdog(driver, backend, env, "n1", "City"), driver, backend, published);
    }

    [Fact]
    public async Task ADeadNodeIsFailedOverToTheNextAndReported()
    {
        var (dog, driver, backend, published) = Watchdog();
        driver.Verdicts.Enqueue(HealthVerdict.Dead(ProbeHealth.Reason));
        // One dead verdict is enough for a whole failover to run within this single tick.
        await dog.TickAsync();

        Assert.Equal(["n2"], driver.Applied);
        Assert.Equal(["n1"], backend.Asked.Single());
        // The status names the new node, one failover and Healthy, and keeps the reason that
        // caused the move.
        Assert.Equal(new WatchdogStatus("n2", "City", 1, WatchdogState.Healthy, LastReason: ProbeHealth.Reason), dog.Status);
        Assert.Contains(published, s => s.State == WatchdogState.Recovering);
        // The old node is reported as a failed drop and the new one as a working tunnel, in that
        // order.
        Assert.Equal([("n1", "drop", false), ("n2", "tunnel", true)], backend.Reports.Select(r => (r.Address, r.Stage, r.Ok)));
        // The config is built from an https apiBase, and the report's engine comes from its
        // protocol.
        var report = dog.Report.ToJson(FailoverConfig.From(JsonNode.Parse("""{"apiBase":"https://api.product.example/","installId":"i","cityId":"c","protocol":"xray","connectId":"c1"}""")!.AsObject())!, ConnectionReport.Ends.User);
        Assert.Equal((1, "user", "final", "xray"), (report["failovers_ok"]!.GetValue<int>(), report["end_reason"]!.GetValue<string>(), report["complete"]!.GetValue<string>(), report["engine"]!.GetValue<string>()));
    }

    [Fact]
    public async Task FailoverRulesBlameTheNetworkAndStopAtTheLimit()
    {
        var (dog, driver, backend, _) = Watchdog();
        // With the internet unreachable, the dead verdict is blamed on the network and no node is
        // applied.
        backend.Reachable = false;
        driver.Verdicts.Enqueue(HealthVerdict.Dead(ProbeHealth.Reason));
        await dog.TickAsync();
        Assert.Empty(driver.Applied);

        backend.Reachable = true;
        // Now every applied node fails verification. Three nodes are applied within one tick
        // before the watchdog stops as Stuck.
        driver.Verifies = false;
        driver.Verdicts.Enqueue(HealthVerdict.Dead(ProbeHealth.Reason));
        await dog.TickAsync();
        Assert.Equal(3, driver.Applied.Count);
        Assert.Equal(WatchdogState.Stuck, dog.Status.State);
        Assert.False(dog.Status.NetworkBlamed);
        // Exclusions accumulate, so the last request skips every node tried so far.
        Assert.Equal(["n1", "n2", "n3"], backend.Asked.Last());

        var policy = new FailoverPolicy();
        // After four recorded failures the next backoff is 60 seconds.
        policy.RecordFailure(); policy.RecordFailure(); policy.RecordFailure(); policy.RecordFailure();
        Assert.Equal(60, policy.NextBackoff);
        // A plain http apiBase makes the config null.
        Assert.Null(FailoverConfig.From(JsonNode.Parse("""{"apiBase":"http://api.product.example/","installId":"i","cityId":"c","protocol":"x","connectId":"c"}""")!.AsObject()));
        // Empty credentials with an empty server address give null.
        Assert.Null(FailoverCredentials.From(JsonNode.Parse("""{"credentials":{},"server":{"address":""}}""")));
        Assert.True(ProbeHealth.SaysMove("""{"move":true}"""));
        // Only a JSON boolean true means move; the string "true" does not.
        Assert.False(ProbeHealth.SaysMove("""{"move":"true"}"""));
    }

    [Fact]
    public void UpdateFeedIsParsedAndItsSignatureChecked()
    {
        var installer = Encoding.UTF8.GetBytes("installer");
        var sha512 = SHA512.HashData(installer);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signed text is the installer name, a newline and the base64 SHA-512. It is signed
        // with a P-256 key using SHA-256, in DER form.
        var signature = key.SignData(Encoding.UTF8.GetBytes("GARSATOR Setup 1.4.0.exe\n" + Convert.ToBase64String(sha512)), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var feed = $"version: 1.4.0-beta\nfiles:\n  - url: GARSATOR Setup 1.4.0.exe\n    sha512: {Convert.ToBase64String(sha512)}\n    size: 2000000\nsignature: '{Convert.ToBase64String(signature)}'\n";
        var info = UpdateFeed.Parse(feed)!;
        // The "-beta" suffix is dropped from the parsed version.
        Assert.Equal((new Version(1, 4, 0), 2000000L), (info.Version, info.Size));
        Assert.True(UpdateFeed.SignedBy(info, sha512, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        Assert.False(UpdateFeed.SignedBy(info, SHA512.HashData(new byte[1]), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        // Without the test key passed in, the same signature is not accepted.
        Assert.False(UpdateFeed.SignedBy(info, sha512));
        // The installer URL is resolved against the feed's folder, with its spaces escaped.
        Assert.Equal("https://u.example/win/GARSATOR%20Setup%201.4.0.exe", UpdateFeed.InstallerUrl(new Uri("https://u.example/win/latest.yml"), info).AbsoluteUri);
        // An installer url that carries a path, or a size of 1000 bytes, makes Parse return null.
        Assert.Null(UpdateFeed.Parse(feed.Replace("url: GARSATOR", "url: /tmp/GARSATOR")));
        Assert.Null(UpdateFeed.Parse(feed.Replace("size: 2000000", "size: 1000")));
        Assert.True(info.IsNewerThan(new Version(1, 3, 9)));
        Assert.Equal("""{"status":"available","version":"1.4.0"}""", new UpdateState(UpdateStatus.Available, info.Version).ToPage().ToJsonString());
        // An unknown action gives null.
        Assert.Null(UpdateState.Action(JsonNode.Parse("""{"action":"rm"}""")));

        var reconnect = new UpdateReconnect("xray");
        // Take hands back the protocol to reconnect after a disconnect, only once, then null. A
        // connected tunnel gives nothing.
        Assert.Equal(Garsator.Core.Credentials.VpnProtocol.Xray, reconnect.Take(TunnelStatus.Disconnected));
        Assert.Null(reconnect.Take(TunnelStatus.Disconnected));
        Assert.Null(new UpdateReconnect("xray").Take(TunnelStatus.Connected));
    }

    [Fact]
    public void AlertsRiseOncePerQuietSpellAndDropsAreToldFromAskedOnes()
    {
        var posts = new List<(AlertKind, bool)>();
        var withdrawn = 0;
        double? last = null;
        // The last two callbacks read and store the time of the last alert, so the cooldown is
        // kept outside the object.
        var alert = new ConnectionAlert((k, open) => posts.Add((k, open)), () => withdrawn++, () => last, t => last = t);
        var stuck = new TunnelState(TunnelStatus.Connected, Health: "stuck");
        // The first stuck report posts a Blocked alert. The report at 200 and the offline one at
        // 300 post nothing.
        alert.Next(stuck, true, 100);
        alert.Next(stuck, false, 200);
        alert.Next(stuck with { Offline = true }, false, 300);
        Assert.Equal([(AlertKind.Blocked, true)], posts);
        // Once Quiet seconds have passed since 100, the alert is posted again.
        alert.Next(stuck, false, 100 + ConnectionAlert.Quiet);
        Assert.Equal(2, posts.Count);
        alert.Next(new TunnelState(TunnelStatus.Connected, Health: "healthy"), true, 2000);
        // Turning healthy and then disconnecting withdraws the alert once.
        alert.Next(TunnelState.Disconnected, true, 2001);
        Assert.Equal(1, withdrawn);
        // The cooldown lives with the caller: a new alert (a restarted shell) keeps it.
        var restarted = new ConnectionAlert((k, open) => posts.Add((k, open)), () => withdrawn++, () => last, t => last = t);
        restarted.Next(stuck, true, 2100);
        Assert.Equal(2, posts.Count);
        // The city is trimmed before it goes into the body.
        Assert.Contains("through Berlin", ConnectionAlert.Words(AlertKind.Blocked, " Berlin ").Body);

        var drops = new DropWatcher();
        var up = new TunnelState(TunnelStatus.Connected);
        // Only a fall from up reports Dropped, and coming back up reports Clear.
        Assert.Equal(DropNotice.None, drops.Next(up, 0));
        Assert.Equal(DropNotice.Dropped, drops.Next(TunnelState.Disconnected, 1));
        Assert.Equal(DropNotice.Clear, drops.Next(up, 2));
        drops.PersonAskedToDisconnect(100);
        // A disconnect soon after the person asked for one is not reported as a drop.
        Assert.Equal(DropNotice.None, drops.Next(TunnelState.Disconnected, 110));
    }

    [Fact]
    public void TheLocalNetworkGuardCoversLeaksAndFreesDevices()
    {
        var lan = new NetRoute(System.Net.IPNetwork.Parse("192.168.1.0/24"), 7, System.Net.IPAddress.Any);
        var wide = new NetRoute(System.Net.IPNetwork.Parse("192.0.0.0/8"), 7, System.Net.IPAddress.Parse("192.168.1.1"));
        var node = System.Net.IPAddress.Parse("203.0.113.5");
        // The routes are an on-link /24, a /8 through the gateway, the default route and a host
        // route to the node, all on interface 7.
        NetRoute[] routes = [lan, wide, new(System.Net.IPNetwork.Parse("0.0.0.0/0"), 7, System.Net.IPAddress.Parse("192.168.1.1")), new(new System.Net.IPNetwork(node, 32), 7, System.Net.IPAddress.Parse("192.168.1.1"))];

        var (cover, freed) = LocalNetwork.Guard(routes, [], [node], allowDevices: true);
        Assert.Equal([System.Net.IPNetwork.Parse("192.0.0.0/8")], cover);
        Assert.Equal([new NetRoute(System.Net.IPNetwork.Parse("192.168.0.0/16"), 7, System.Net.IPAddress.Parse("192.168.1.1"))], freed);
        // Without devices, the on-link /24 is covered instead and nothing is freed.
        var (all, none) = LocalNetwork.Guard(routes, [System.Net.IPNetwork.Parse("192.0.0.0/8")], [node], allowDevices: false);
        Assert.Equal([System.Net.IPNetwork.Parse("192.168.1.0/24")], all);
        Assert.Empty(none);

        Assert.Equal("::2-fe7f:ffff:ffff:ffff:ffff:ffff:ffff:ffff,fec0::-ff01:ffff:ffff:ffff:ffff:ffff:ffff:ffff,ff03::-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff", LocalNetwork.Ipv6Blocked(true));
        Assert.StartsWith("1.0.0.0,1.0.0.2-1.1.1.0,1.1.1.2-126.255.255.255,128.0.0.0-", LocalNetwork.DnsBlocked([]));
        Assert.Equal(new NetRoute(System.Net.IPNetwork.Parse("10.0.0.0/8"), 3, System.Net.IPAddress.Any), NetRoute.FromForwardRow(0x0000000A, 0x000000FF, 3, 0x0100000A, 3));
        Assert.Null(NetRoute.FromForwardRow(0x0501A8C0, 0x00FFFFFF, 7, 0x0101A8C0, 4)); // 192.168.1.5 under 255.255.255.0: host bits set
    }
}
