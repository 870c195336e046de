using System.Text.Json.Nodes;
using Garsator.Core.Credentials;

namespace Garsator.Core.Watchdog;

/// <summary>
/// Credentials produced by the failover path. They carry the node's advertised
/// `server{address,name,protocol}` alongside the secret material, and the server-minted
/// <c>connectId</c>.
///
/// Response shape:
/// `{ "credentials": { ... }, "server": { "address", "name", "protocol" }, "connectId": "..." }`.
/// </summary>
public sealed class FailoverCredentials
{
    /// <summary>The freshly minted credentials object.</summary>
    public required JsonObject Credentials { get; init; }

    /// <summary>Advertised node address (`server.address`).</summary>
    public required string NodeAddress { get; init; }

    /// <summary>Advertised node host/server name (`server.name`), when the endpoint supplies one.</summary>
    public string? ServerName { get; init; }

    /// <summary>Transport protocol (`server.protocol`), mapped to the typed enum; null when absent/unknown.</summary>
    public VpnProtocol? Protocol { get; init; }

    /// <summary>Server-minted identity for the minted credentials. Null when the upstream omits it.</summary>
    public string? ConnectId { get; init; }

    /// <summary>
    /// Parses a decoded response. Returns null when there is no `credentials` object, no `server`
    /// object or no node address.
    /// </summary>
    public static FailoverCredentials? From(JsonNode? root)
    {
        // Anything other than a JSON object, including a null root, an array or a scalar, yields
        // null rather than throwing.
        if (root is not JsonObject container)
            return null;
        if (container["credentials"] is not JsonObject credentials)
            return null;
        if (container["server"] is not JsonObject server)
            return null;

        // An address that is missing, not a string, or empty rejects the whole reply, because the
        // node address is required.
        if (server["address"] is not JsonValue addressValue ||
            !addressValue.TryGetValue<string>(out var address) ||
            address.Length == 0)
        {
            return null;
        }

        // The optional fields fall back to null when they are absent or not strings, and this
        // never fails the parse.
        var serverName = server["name"] is JsonValue nameValue &&
                         nameValue.TryGetValue<string>(out var name)
            ? name
            : null;
        var protocolName = server["protocol"] is JsonValue protocolValue &&
                           protocolValue.TryGetValue<string>(out var protocolText)
            ? protocolText
            : null;
        var connectId = container["connectId"] is JsonValue connectValue &&
                        connectValue.TryGetValue<string>(out var connectText)
            ? connectText
            : null;

        // The credentials object is deep-cloned so the result does not share nodes with the
        // caller's tree. A node that has a parent cannot be attached to a second tree.
        return new FailoverCredentials
        {
            Credentials = (JsonObject)credentials.DeepClone(),
            NodeAddress = address,
            ServerName = serverName,
            Protocol = VpnProtocols.Parse(protocolName),
            ConnectId = connectId
        };
    }
}
