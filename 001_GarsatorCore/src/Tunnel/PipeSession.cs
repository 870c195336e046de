/*
 * Serves one client over one stream: reads JSON messages through PipeProtocol.ReadAsync,
 * dispatches on their "cmd" field, and answers each with a reply that echoes the request's "id".
 * Connect and update run in background tasks so the loop keeps reading, which means their replies
 * can arrive after the replies to later commands. Every write, including the state events raised
 * by control.Changed, goes through Send. Send passes the same writeLock to each write, so
 * concurrent writers never interleave their messages. The Changed subscription belongs to this
 * session and is removed when RunAsync exits.
 */
using System.IO;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Updates;

namespace Garsator.Core.Tunnel;

/// <summary>
/// The ADMIN half of the control pipe: answers the unprivileged UI over one pipe stream (the
/// accepted client pipe in the service, a socketpair end in the tests). Commands are served
/// in arrival order; state events are pushed to subscribed clients as the
/// controller announces them. Knows nothing about proxies or IPC — it drives whatever
/// ITunnelControl the service wired up.
/// </summary>
public sealed class PipeSession
{
    private readonly Stream stream;
    private readonly ITunnelControl control;
    private readonly Action<string> log;
    /// <summary>
    /// Needed because the read loop, the background connect and update tasks and the Changed
    /// handler can all write at the same moment.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1, 1);

    public PipeSession(Stream stream, ITunnelControl control, Action<string> log)
    {
        this.stream = stream;
        this.control = control;
        this.log = log;
    }

    public async Task RunAsync(CancellationToken cancel)
    {
        bool subscribed = false;
        try
        {
            var buffer = new byte[4096];
            var line = new MemoryStream();
            // The loop ends when ReadAsync yields null. The buffer and line are created once and
            // reused for every message.
            while (await PipeProtocol.ReadAsync(stream, buffer, line, cancel).ConfigureAwait(false) is { } message)
            {
                string id = TunnelState.Str(message, "id");
                switch (TunnelState.Str(message, "cmd"))
                {
                    case "subscribe":
                        // Without this guard a repeated subscribe would attach the handler twice,
                        // so every state change would be sent twice, while the finally block
                        // detaches it only once.
                        if (!subscribed)
                        {
                            subscribed = true;
                            control.Changed += OnControlChanged;
                        }
                        await Reply(id).ConfigureAwait(false);
                        // The reply is sent first, so the client sees ok and then the current
                        // state.
                        await Send(PipeProtocol.StateEvent(control.State)).ConfigureAwait(false);
                        break;

                    case "status":
                        await Reply(id).ConfigureAwait(false);
                        await Send(PipeProtocol.StateEvent(control.State)).ConfigureAwait(false);
                        break;

                    case "connect":
                        ConnectRequest request;
                        // Only a CredentialsException becomes an error reply; the session keeps
                        // running after it.
                        try { request = ConnectRequest.Parse(message["connect"]); }
                        catch (CredentialsException failed) { await Reply(id, failed.Message).ConfigureAwait(false); break; }
                        log($"[pipe] connect {request}");
                        // Not awaited, so a slow connect does not block the loop; a disconnect
                        // sent in the meantime is still handled.
                        _ = Task.Run(async () =>
                        {
                            string? error = await control.ConnectAsync(request, cancel).ConfigureAwait(false);
                            await Reply(id, error).ConfigureAwait(false);
                        });
                        break;

                    case "disconnect":
                        log("[pipe] disconnect");
                        // Awaited inline, so commands after it wait until the disconnect finishes.
                        await control.DisconnectAsync(cancel).ConfigureAwait(false);
                        await Reply(id).ConfigureAwait(false);
                        break;

                    case "update":
                        // A missing "update" object and a version that does not parse both get the
                        // same error reply.
                        if (message["update"] is not JsonObject updateBody
                            || UpdateFeed.ParseVersion(TunnelState.Str(updateBody, "version")) is not { } wanted)
                        {
                            await Reply(id, "update: version missing").ConfigureAwait(false);
                            break;
                        }
                        log($"[pipe] update to {wanted}");
                        _ = Task.Run(async () =>
                        {
                            string? error = await control.UpdateAsync(wanted, cancel).ConfigureAwait(false);
                            await Reply(id, error).ConfigureAwait(false);
                        });
                        break;

                    default:
                        await Reply(id, "unknown command").ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException)
        {
            // The user closed the window, or the pipe broke — just drop this client.
            log("[pipe] session ended: " + ex.Message);
        }
        finally
        {
            // Detaching here stops the controller from pushing events to a stream that has ended.
            if (subscribed)
                control.Changed -= OnControlChanged;
        }
    }

    /// <summary>
    /// Not awaited; Send handles write failures itself.
    /// </summary>
    private void OnControlChanged(TunnelState state) => Send(PipeProtocol.StateEvent(state));

    private Task Reply(string id, string? error = null)
    {
        // For example, Reply("c3") sends {"id":"c3","ok":true}, and Reply("c3","unknown command")
        // also adds "ok":false and the "error" text.
        var reply = new JsonObject { ["id"] = id, ["ok"] = error is null };
        if (error is not null)
            reply["error"] = error;
        return Send(reply);
    }

    private async Task Send(JsonObject message)
    {
        // CancellationToken.None keeps a cancelled session token from aborting a write partway
        // through.
        try { await PipeProtocol.WriteAsync(stream, message, writeLock, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The client is gone; the read loop sees the same and ends the session.
        }
    }
}
