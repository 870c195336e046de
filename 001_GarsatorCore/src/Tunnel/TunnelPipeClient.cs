using System.IO.Pipes;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;

namespace Garsator.Core.Tunnel;

/// <summary>
/// The UI's end of the control pipe: pipe commands for an unelevated caller. Tolerant on
/// purpose — if the pipe is gone or times out, the caller gets null and falls back.
/// </summary>
public sealed class TunnelPipeClient : IAsyncDisposable
{
    private readonly Stream stream;
    private readonly SemaphoreSlim writeLock = new(1, 1);
    /// <summary>
    /// Pending commands keyed by their id, each completed by the matching reply or by pipe closure;
    /// it is locked because Send and the read loop touch it from different threads.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<string?>> waiting = new();
    private readonly CancellationTokenSource stop = new();
    private readonly Task reader;
    private int nextId;

    /// <summary>The service's state events.</summary>
    public event Action<TunnelState>? StateChanged;
    /// <summary>The pipe went away (service closed or crashed) — the UI falls back.</summary>
    public event Action? Closed;

    public TunnelState? LastState { get; private set; }

    private TunnelPipeClient(Stream stream)
    {
        this.stream = stream;
        // The read loop starts at once, so state events and replies are received even before the
        // caller subscribes.
        reader = Task.Run(ReadLoop);
    }

    /// <summary>Wrap an already-open stream (the tests use one socketpair end).</summary>
    public static TunnelPipeClient Over(Stream stream) => new(stream);

    /// <summary>Open \\.\pipe\GarsatorTunnel; null when it isn't there or doesn't accept within
    /// the timeout — the caller takes that as "no service".</summary>
    public static async Task<TunnelPipeClient?> ConnectAsync(TimeSpan timeout, CancellationToken cancel = default)
    {
        var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Milliseconds are cast to int; a timeout of 0 tries once without waiting.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancel).ConfigureAwait(false);
            return new TunnelPipeClient(pipe);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // A pipe that failed to connect is disposed here, because no client is built to own
            // it.
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>Start receiving the service's state stream; the current state follows as
    /// the first event.</summary>
    public Task<string?> SubscribeAsync() => Send(new JsonObject { ["cmd"] = "subscribe" });

    public Task<string?> StatusAsync() => Send(new JsonObject { ["cmd"] = "status" });

    public Task<string?> DisconnectAsync() => Send(new JsonObject { ["cmd"] = "disconnect" });

    /// <summary>Ask the service to update to the given version, over the pipe.</summary>
    public Task<string?> UpdateAsync(Version version) => Send(new JsonObject
    {
        ["cmd"] = "update",
        ["update"] = new JsonObject { ["version"] = version.ToString(3) }
    });

    /// <summary>Connect with the given payload as the <c>connect</c> body; null = accepted
    /// and applied, otherwise the credentials complaint or the service's verdict.</summary>
    public Task<string?> ConnectAsync(JsonObject vpnPayload) =>
        Send(new JsonObject { ["cmd"] = "connect", ["connect"] = vpnPayload.DeepClone() });

    private async Task<string?> Send(JsonObject message)
    {
        // Ids are like "c1", "c2" and are unique for this client's lifetime, so concurrent replies
        // can be matched out of order.
        string id = "c" + Interlocked.Increment(ref nextId);
        message["id"] = id;
        var reply = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before writing, so a reply that arrives immediately still finds
        // it.
        lock (waiting)
            waiting[id] = reply;
        await PipeProtocol.WriteAsync(stream, message, writeLock, CancellationToken.None).ConfigureAwait(false);
        return await reply.Task.ConfigureAwait(false);
    }

    private async Task ReadLoop()
    {
        try
        {
            var buffer = new byte[4096];
            var line = new MemoryStream();
            while (await PipeProtocol.ReadAsync(stream, buffer, line, stop.Token).ConfigureAwait(false) is { } message)
            {
                switch (TunnelState.Str(message, "event"))
                {
                    // State events carry no id and are never matched to a pending command.
                    case "state":
                        LastState = TunnelState.From(message);
                        StateChanged?.Invoke(LastState);
                        break;
                    default:
                    {
                        string? id = TunnelState.Str(message, "id");
                        TaskCompletionSource<string?>? waiter = null;
                        bool found;
                        lock (waiting)
                            found = id is not null && waiting.Remove(id, out waiter);
                        // A line without an id, or with an unknown or already-answered one, is ignored.
                        if (found && waiter is not null)
                            waiter.SetResult(message["ok"]?.GetValue<bool>() == true ? null : TunnelState.Str(message, "error"));
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException) { }

        // Reached when the stream ends or breaks: Closed fires first, and then every outstanding
        // command is completed with the same closure message.
        Closed?.Invoke();
        lock (waiting)
        {
            foreach (var waiter in waiting.Values)
                waiter.TrySetResult("control-pipe closed");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before disposing the stream makes the read loop exit through the cancellation
        // path rather than raising Closed.
        await stop.CancelAsync().ConfigureAwait(false);
        await stream.DisposeAsync().ConfigureAwait(false);
        try { await reader.ConfigureAwait(false); } catch (OperationCanceledException) { }
        stop.Dispose();
    }
}
