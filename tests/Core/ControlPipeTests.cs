/*
 * Puts a PipeSession on the service end of an in-memory stream pair, driving a FakeControl, and a
 * TunnelPipeClient or raw PipeProtocol writes on the app end. The tests cover the state replay on
 * subscribe, the rejection of a bad connect body before it reaches the control, the client reading
 * past lines without an id, and the reply to an unknown command. A last test checks the parsing
 * and limits of ConnectRequest, TunnelState and the line framing directly.
 */
using System.Text.Json.Nodes;
using Garsator.Core.Tunnel;
using Garsator.Tests.Support;

namespace Garsator.Tests.Core;

public class ControlPipeTests
{
    /// <summary>
    /// The starting state fills the node, protocol, health and failover fields, so a round trip
    /// must carry all of them.
    /// </summary>
    private sealed class FakeControl : ITunnelControl
    {
        public TunnelState State { get; set; } = new(TunnelStatus.Connected, "dest-1", NodeAddress: "n1.example:443", Protocol: "xray", Health: "stuck", Failovers: 2);
        public event Action<TunnelState>? Changed;
        /// <summary>
        /// Counts calls that reach the control, to show a rejected body stops in the session.
        /// </summary>
        public int Connects;
        public void Raise(TunnelState s) { State = s; Changed?.Invoke(s); }
        public Task<string> ConnectAsync(ConnectRequest request, CancellationToken cancel) { Connects++; return Task.FromResult<string>(null!); }
        public Task DisconnectAsync(CancellationToken cancel) => Task.CompletedTask;
        public Task<string> UpdateAsync(Version version, CancellationToken cancel) => Task.FromResult("no update");
    }

    private static async Task<(FakeControl Control, TunnelPipeClient Client, Stream App)> Open()
    {
        var (service, app) = await StreamPair.OpenAsync();
        var control = new FakeControl();
        // The session runs unawaited for the test's life, and its log callback discards
        // everything.
        _ = new PipeSession(service, control, _ => { }).RunAsync(CancellationToken.None);
        return (control, TunnelPipeClient.Over(app), app);
    }

    [Fact]
    public async Task SubscribeDeliversTheCurrentStateThenEachChange()
    {
        var (control, client, _) = await Open();
        var states = new List<TunnelState>();
        var first = new TaskCompletionSource();
        var second = new TaskCompletionSource();
        // The first callback completes first and every later one completes second. The lock guards
        // the list, because the callbacks may run on the client's reader thread.
        client.StateChanged += s => { lock (states) { states.Add(s); (states.Count == 1 ? first : second).TrySetResult(); } };

        // Subscribe returns null for no error; the current state arrives afterwards as an event.
        Assert.Null(await client.SubscribeAsync());
        await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        control.Raise(TunnelState.Disconnected with { Error = "gone" });
        await second.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // with { } copies the record, and record equality compares by value.
        Assert.Equal(control.State with { }, client.LastState);
        // The positional order is status, destinationId, error, node address, protocol, health,
        // failovers.
        Assert.Equal(new TunnelState(TunnelStatus.Connected, "dest-1", null, "n1.example:443", "xray", "stuck", 2), states[0]);
        Assert.Equal("gone", states[1].Error);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task ConnectWhoseBodyDoesNotParseIsAnsweredWithTheComplaint()
    {
        var (control, client, _) = await Open();
        // A wireguard server without credentials is answered with the parse complaint, and
        // ConnectAsync is never called.
        var error = await client.ConnectAsync(new JsonObject { ["server"] = new JsonObject { ["protocol"] = "wireguard" } });
        Assert.Equal("connect: credentials missing", error);
        Assert.Equal(0, control.Connects);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task ALineWithoutAnIdLeavesTheClientReading()
    {
        // No session runs here: the test writes the service side itself. An event line without an
        // id is skipped, and the reply with id c1 completes the client's first request.
        var (service, app) = await StreamPair.OpenAsync();
        var client = TunnelPipeClient.Over(app);
        var status = client.StatusAsync();
        // One lock serialises both writes, as PipeProtocol.WriteAsync requires a lock.
        var writeLock = new SemaphoreSlim(1, 1);
        await PipeProtocol.WriteAsync(service, new JsonObject { ["event"] = "other" }, writeLock, CancellationToken.None);
        await PipeProtocol.WriteAsync(service, new JsonObject { ["id"] = "c1", ["ok"] = true }, writeLock, CancellationToken.None);
        Assert.Null(await status.WaitAsync(TimeSpan.FromSeconds(5)));
        await client.DisposeAsync();
    }

    [Fact]
    public async Task UnknownCommandIsAnsweredAsUnknown()
    {
        var (service, app) = await StreamPair.OpenAsync();
        _ = new PipeSession(service, new FakeControl(), _ => { }).RunAsync(CancellationToken.None);
        await PipeProtocol.WriteAsync(app, new JsonObject { ["id"] = "x9", ["cmd"] = "reboot" }, new SemaphoreSlim(1, 1), CancellationToken.None);
        var reply = await PipeProtocol.ReadAsync(app, new byte[256], new MemoryStream(), CancellationToken.None);
        // The unknown-command reply echoes the id, with ok false and a fixed error text.
        Assert.Equal("""{"id":"x9","ok":false,"error":"unknown command"}""", reply!.ToJsonString());
    }

    [Fact]
    public async Task RequestsStatesAndLinesKeepToTheirRules()
    {
        var request = ConnectRequest.Parse(JsonNode.Parse($$$"""
            {"destinationId":"d","localNetwork":true,"credentials":{"k":1},
             "server":{"protocol":"amneziawg","address":"bad address!","name":"{{{new string('n', 150)}}}"},
             "failover":{"apiBase":"https://api.product.example/v1"}}
            """));
        // A bad address becomes null and the 150-character name is cut to 120. An apiBase ending
        // in "/v1" gives no failover.
        Assert.Equal((Garsator.Core.Credentials.VpnProtocol.AmneziaWG, null, 120, null, true),
            (request.Protocol, request.ServerAddress, request.ServerName!.Length, request.Failover, request.LocalNetwork));
        // The same apiBase with a trailing slash is accepted.
        Assert.NotNull(ConnectRequest.Parse(JsonNode.Parse("""{"credentials":{},"server":{"protocol":"xray"},"failover":{"apiBase":"https://api.product.example/v1/"}}""")).Failover);
        Assert.Equal("connect: server.protocol missing or unknown",
            Assert.Throws<Garsator.Core.Credentials.CredentialsException>(() => ConnectRequest.Parse(JsonNode.Parse("""{"credentials":{},"server":{"protocol":"ipsec"}}"""))).Message);

        var failing = new TunnelState(TunnelStatus.Disconnected, "d", "gone", "1.2.3.4:5", "XRAY", "stuck", 3, true, true, true);
        // ToPage keeps only the status, destinationId and error, and drops the rest.
        Assert.Equal("""{"status":"disconnected","destinationId":"d","error":"gone"}""", failing.ToPage().ToJsonString());
        var up = failing with { Status = TunnelStatus.Connected };
        // ToJson and FromJson round-trip a full state; a status written "Connected" does not parse
        // and gives null.
        Assert.Equal(up, TunnelState.FromJson(up.ToJson()));
        Assert.Null(TunnelState.FromJson(JsonNode.Parse("""{"status":"Connected"}""")!));
        // An unreadable state event falls back to Disconnected instead of failing.
        Assert.Equal(TunnelState.Disconnected, TunnelState.From(new JsonObject { ["event"] = "state", ["state"] = "junk" }));

        var endless = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(new string('x', PipeProtocol.MaxLine + 10)));
        // A line longer than MaxLine with no newline throws instead of growing without limit.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.ReadAsync(endless, new byte[4096], new MemoryStream(), default));
        var lines = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("not json\n{\"a\":1}\n{\"cut"));
        var buffer = new MemoryStream();
        // The 8-byte buffer forces many reads carried over in the MemoryStream. "not json" reads
        // as an empty object, and a cut last line gives null.
        Assert.Equal("{}", (await PipeProtocol.ReadAsync(lines, new byte[8], buffer, default))!.ToJsonString());
        Assert.Equal("""{"a":1}""", (await PipeProtocol.ReadAsync(lines, new byte[8], buffer, default))!.ToJsonString());
        Assert.Null(await PipeProtocol.ReadAsync(lines, new byte[8], buffer, default));
    }
}
