/*
 * Runs TunnelController behind a PipeSession over an in-memory stream pair and talks to it through
 * the pipe client. It then checks that the WireGuard and AmneziaWG hosts refuse conf paths outside
 * their own folders. The state list records every pushed TunnelState, so the whole sequence of a
 * refused connect can be compared.
 */
using System.Text.Json.Nodes;
using Garsator.Core.Tunnel;
using Garsator.Tests.Support;
using TelbeLix;
using TelbeLix.Drivers;

namespace Garsator.Tests.Service;

public class TunnelControllerTests
{
    [Fact]
    public async Task ConnectWithoutTheEngineIsRefusedThroughConnectingToDisconnected()
    {
        var (service, app) = await StreamPair.OpenAsync();
        var controller = new TunnelController();
        // The session runs in the background for the life of the test, and its task is not
        // awaited.
        _ = new PipeSession(service, controller, _ => { }).RunAsync(CancellationToken.None);
        await using var client = TunnelPipeClient.Over(app);
        var states = new List<TunnelState>();
        var settled = new TaskCompletionSource();
        // The handler may run on another thread, hence the lock. The first state that carries an
        // error ends the wait.
        client.StateChanged += s => { lock (states) { states.Add(s); if (s.Error is not null) settled.TrySetResult(); } };
        // Subscribing returns no error, and the recorded states begin with Disconnected before the
        // connect starts.
        Assert.Null(await client.SubscribeAsync());

        var error = await client.ConnectAsync(new JsonObject
        {
            ["destinationId"] = "de-1",
            ["server"] = new JsonObject { ["protocol"] = "xray", ["address"] = "n1.example" },
            ["credentials"] = new JsonObject(),
        });
        await settled.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("xray: not in this build (xray.exe missing)", error);
        lock (states)
            Assert.Equal(
                [TunnelStatus.Disconnected, TunnelStatus.Connecting, TunnelStatus.Disconnected],
                states.Select(s => s.Status));
        // The error stays on the controller's state, with the destination, until a disconnect
        // clears both.
        Assert.Equal(new TunnelState(TunnelStatus.Disconnected, "de-1", error), controller.State);

        Assert.Null(await client.DisconnectAsync());
        Assert.Equal(TunnelState.Disconnected, controller.State);
    }

    [Fact]
    public void TunnelHostsRefuseAConfOutsideTheirFolder()
    {
        foreach (var (host, folder) in new (Func<string, bool>, string)[] { (WireGuardHost.Run, "wireguard"), (AmneziaWgHost.Run, "amneziawg") })
        {
            Assert.False(host(Path.Combine(Path.GetTempPath(), "x.conf")));
            // This path climbs out with .. into a sibling folder whose name only starts with the
            // allowed folder's name.
            Assert.False(host(Path.Combine(Machine.Folder, folder, "..", folder + "2", "x.conf")));
            Assert.False(host(Path.Combine(Machine.Folder, folder, "x.txt")));
        }
    }
}
