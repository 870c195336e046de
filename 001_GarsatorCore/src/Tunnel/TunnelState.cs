using System;
using System.Text.Json.Nodes;

namespace Garsator.Core.Tunnel;

/// <summary>
/// What the tunnel is DOING, beyond its lifecycle: mid-failover and limping.
/// Rides on the tunnel page rather than on <see cref="TunnelStatus"/>, since
/// CONNECTED stays CONNECTED while the path silently underneath it
/// dies and comes back.
/// </summary>
/// <remarks>
/// Both booleans are false while disconnected, so a
/// <see cref="Disconnected"/> state produces exactly today's bare
/// <c>{"status":"disconnected"}</c> page.
/// </remarks>
public sealed record TunnelState(
    TunnelStatus Status,
    string? DestinationId = null,
    string? Error = null,
    string? NodeAddress = null,
    string? Protocol = null,
    string? Health = null,
    int Failovers = 0,
    bool Degraded = false,
    bool Offline = false,
    bool NetworkBlamed = false)
{
    public static TunnelState Disconnected { get; } = new(TunnelStatus.Disconnected);

    /// <summary>
    /// The lowercase wire form of a status: "disconnected", "connecting",
    /// "connected", "disconnecting". One place, so a fifth status cannot ship
    /// with the JS and the native side none the wiser.
    /// </summary>
    public static string Wire(TunnelStatus s) => s.ToString().ToLowerInvariant();

    /// <summary>
    /// Exact, lowercase-only matches; any other spelling, including "Connected", gives null, so a
    /// status this side does not know makes the whole page unreadable rather than guessed.
    /// </summary>
    public static TunnelStatus? ParseStatus(string s) => s switch
    {
        "disconnected" => TunnelStatus.Disconnected,
        "connecting" => TunnelStatus.Connecting,
        "connected" => TunnelStatus.Connected,
        "disconnecting" => TunnelStatus.Disconnecting,
        _ => null,
    };

    /// <summary>What the JS decodes: the page is this.</summary>
    public JsonObject ToPage()
    {
        // Status is always written; the other keys appear only when set, so a reader treats a
        // missing key as null, zero or false.
        JsonObject o = new() { ["status"] = Wire(Status) };

        if (DestinationId is not null) o["destinationId"] = DestinationId;
        if (Error is not null) o["error"] = Error;

        // The narration is meaningful exactly while a destination is up. A
        // FAILED attempt keeps the error and loses the rest: the node it
        // failed at is not a node the user is riding.
        if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
        {
            if (NodeAddress is not null) o["nodeAddress"] = NodeAddress;
            if (Health is not null) o["tunnelState"] = Health;
            // Zero failovers is left out rather than written as 0, which reads back as the same 0.
            if (Failovers > 0) o["failovers"] = Failovers;
            if (Degraded) o["tunnelDegraded"] = true;
            if (NetworkBlamed) o["networkBlamed"] = true;
        }

        return o;
    }

    /// <summary>A leaf's /vt/tunnel.json too: the real node, which the browser cannot see.</summary>
    public JsonObject ToJson()
    {
        JsonObject o = ToPage();

        // Written again after ToPage because ToPage drops the address unless connected or
        // connecting; this copy carries it in every status.
        if (NodeAddress is not null) o["nodeAddress"] = NodeAddress;
        if (Protocol is not null) o["protocol"] = Protocol;

        // Only a CONNECTED state carries it, so a downgrade's leftover cannot
        // ride out on a disconnecting state and be believed.
        if (Offline && Status == TunnelStatus.Connected) o["offline"] = true;

        return o;
    }

    /// <summary>Reads either a Page or the leaf's larger /vt/tunnel.json.</summary>
    public static TunnelState? FromJson(JsonNode node)
    {
        // A non-object, a missing or non-string status, or an unknown status all yield null rather
        // than a half-filled state.
        if (node is not JsonObject o
            || ParseStatus(Str(o, "status")) is not { } status)
        {
            return null;
        }

        // A failovers value that is not an int, such as a string or a fraction, reads as 0 instead
        // of throwing.
        int failovers = o["failovers"] is JsonValue fv && fv.TryGetValue(out int n) ? n : 0;

        // A flag is true only for a JSON true; a missing key, a string "true" or a number all read
        // as false.
        bool degraded = o["tunnelDegraded"] is JsonValue dv && dv.TryGetValue(out bool d) && d;
        bool offline = o["offline"] is JsonValue ov && ov.TryGetValue(out bool f) && f;
        bool blamed = o["networkBlamed"] is JsonValue nv && nv.TryGetValue(out bool b) && b;

        return new TunnelState(status, Str(o, "destinationId"), Str(o, "error"),
            Str(o, "nodeAddress"), Str(o, "protocol"), Str(o, "tunnelState"), failovers, degraded,
            offline, blamed);
    }

    /// <summary>The state a pipe state event carries; an unreadable one reads as disconnected.</summary>
    public static TunnelState From(JsonObject stateEvent)
        => (stateEvent["state"] is { } state ? FromJson(state) : null) ?? Disconnected;

    /// <summary>
    /// Only a JSON string is returned; a number or object under the key reads as null, as does a
    /// missing key.
    /// </summary>
    internal static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
