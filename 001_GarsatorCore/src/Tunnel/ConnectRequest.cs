using System.Text.Json.Nodes;
using Garsator.Core.Bridge;
using Garsator.Core.Credentials;

namespace Garsator.Core.Tunnel;

/// <summary>
/// A connect request, named and checked on arrival like every other bridge request.
/// The credentials stay an untyped payload that is passed on as it came.
/// </summary>
public sealed partial record ConnectRequest(
    string? DestinationId,
    VpnProtocol Protocol,
    JsonObject Credentials,
    string? ServerName,
    string? ServerAddress,
    JsonObject? Failover,
    bool LocalNetwork = false)
{
    public static ConnectRequest Parse(JsonNode? payload)
    {
        if (payload is not JsonObject obj)
            throw new CredentialsException("connect: payload missing");
        if (obj["credentials"] is not JsonObject creds)
            throw new CredentialsException("connect: credentials missing");
        var server = obj["server"] as JsonObject;
        // An absent server object and an unknown protocol fail the same way, so every returned
        // request has a protocol.
        if (VpnProtocols.Parse(server is null ? null : TunnelState.Str(server, "protocol")) is not { } protocol)
            throw new CredentialsException("connect: server.protocol missing or unknown");
        var address = server is null ? null : TunnelState.Str(server, "address");
        // An address that fails the id pattern is dropped rather than rejected, and the connect
        // goes ahead without one.
        if (address is not null && !NodeId().IsMatch(address)) address = null;
        var name = server is null ? null : TunnelState.Str(server, "name");
        // Names over 120 characters are cut, not refused: a 150-character name keeps its first
        // 120.
        if (name is not null && name.Length > 120) name = name[..120];
        // The failover destination, validated like everything else from the webview: an
        // absolute https API base on an allowed host.
        var failover = obj["failover"] as JsonObject;
        // A failover that fails the check is discarded as a whole, so the request goes ahead
        // without one rather than failing.
        if (failover is not null && !FailoverUsable(failover)) failover = null;
        var destination = TunnelState.Str(obj, "destinationId");
        // Credentials and failover are deep-cloned, so later changes to the incoming payload
        // cannot reach this record.
        return new ConnectRequest(
            destination is not null && destination.Length <= 200 ? destination : null,
            protocol,
            (JsonObject)creds.DeepClone(),
            name,
            address,
            (JsonObject?)failover?.DeepClone(),
            obj["localNetwork"] is JsonValue v && v.TryGetValue(out bool lan) && lan);
    }

    /// <summary>Whether the failover's API base is an absolute https URL ending in a slash on an allowed host.</summary>
    private static bool FailoverUsable(JsonObject failover)
    {
        // A missing apiBase fails TryCreate and so counts as unusable.
        if (!Uri.TryCreate(TunnelState.Str(failover, "apiBase"), UriKind.Absolute, out var api)) return false;
        return api.Scheme == Uri.UriSchemeHttps
            && api.AbsolutePath.EndsWith('/')
            && Hosts.IsFetchAllowed(api.Host, devBuild: false);
    }

    /// <summary>A server id: a hostname or address, with port and index suffixes.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9.:_-]{0,99}$")]
    private static partial System.Text.RegularExpressions.Regex NodeId();

    /// <summary>
    /// Credentials and failover are left out of the text, so logging a request does not write them
    /// out.
    /// </summary>
    public override string ToString() => $"ConnectRequest {{ {VpnProtocols.ToWire(Protocol)}, destination {DestinationId}, {ServerName} {ServerAddress}, local network {(LocalNetwork ? "on" : "off")} }}";
}
