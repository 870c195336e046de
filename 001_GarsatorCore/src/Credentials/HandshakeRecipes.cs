using static System.Convert;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Garsator.Core.Credentials;

/// <summary>
/// Reads a node's connection handshake out of the credentials. For Xray, Hysteria 2 and AmneziaWG it walks the metadata for the
/// entry this app can use and reads the pin, the dial host name and the REALITY parameters from it. A value that doesn't scan as
/// what it says it is — a pin, an address, a host name, a key — is taken as absent or refused.
/// </summary>
public static partial class HandshakeRecipes
{
    /// <summary>The fingerprints handed on as they are; any other becomes <c>chrome</c>.</summary>
    private static readonly HashSet<string> Fingerprints = new(["chrome", "firefox", "safari", "ios", "android", "edge", "360", "qq", "random", "randomized"]);

    /// <summary>The best Xray entry of a node's connection handshake that this app can dial.</summary>
    public static XrayHandshakeNode Xray(JsonObject credentials)
    {
        var (host, data, request) = Open(credentials, "Xray");
        var uuid = Uuid(request, "Xray");
        XrayHandshakeNode? chosen = null;
        var chosenScore = int.MinValue;

        foreach (var entry in Metadata(data))
        {
            var proto = Int(entry, "proxy_protocol") ?? 0;
            var transport = Int(entry, "transport_protocol") ?? 0;
            // A known protocol and transport, and a port to dial.
            if (proto is >= 1 and <= 3 && transport is >= 1 and <= 5 && Port(entry) is { } port)
            {
                // A missing transport_security counts as 1 (no TLS), but a present value that
                // doesn't read as a number also falls back to 1.
                var security = entry.ContainsKey("transport_security") ? Int(entry, "transport_security") ?? 1 : 1;
                var pin = Pin(entry);
                var reality = new XrayReality(Text(entry, "reality_server_name") ?? "", Text(entry, "reality_short_id") ?? "",
                    Text(entry, "reality_public_key") ?? "", Text(entry, "reality_fingerprint") ?? "");
                // Pinned TLS needs a pin and REALITY needs usable parameters; any other security
                // value is skipped rather than dialled unchecked.
                var usable = security is 1 || (security is 2 && pin is not null)
                    || (security is 3 && IsUsable(reality));
                if (usable)
                {
                    // REALITY before pinned TLS before none, then by protocol, then by transport.
                    var score = (security - 1) * 100 + (2 - proto) * 10 + (6 - transport);
                    // Strictly greater, so among equal scores the first entry in the metadata
                    // wins.
                    if (score > chosenScore)
                    {
                        // The fingerprint is only checked when the entry is chosen; an unknown or
                        // empty one becomes chrome.
                        var fingerprint = Fingerprints.Contains(reality.Fingerprint) ? reality.Fingerprint : "chrome";
                        chosen = new XrayHandshakeNode(host, port, proto, transport, security, Int(entry, "flow") == 2,
                            pin, security is 3 ? reality with { Fingerprint = fingerprint } : null, uuid);
                        chosenScore = score;
                    }
                }
            }
        }
        return chosen ?? throw new CredentialsException("credentials: no Xray way in this app can use");
    }

    /// <summary>
    /// Whether the REALITY parameters can be handed to the engine: a 32-byte x25519 key in unpadded base64URL, a short id of up to
    /// sixteen hexadecimal digits in pairs, and a server name that is empty or a host name.
    /// </summary>
    private static bool IsUsable(XrayReality r)
    {
        bool key, usable;
        if (r.PublicKey is { Length: 43 } k
            && k.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            && TryFromBase64String(k.Replace('-', '+').Replace('_', '/') + "=", new byte[33], out var read))
        {
            key = read == 32;
        }
        else
        {
            key = false;
        }
        // An empty short id passes, since zero is even and at most sixteen.
        if (key && r.ShortId.Length <= 16 && r.ShortId.Length % 2 == 0 && r.ShortId.All(char.IsAsciiHexDigit))
        {
            // Key, short id and server name all have to pass.
            usable = r.ServerName.Length == 0 || HostName().IsMatch(r.ServerName);
        }
        else
        {
            usable = false;
        }
        return usable;
    }

    /// <summary>The node's Hysteria 2 listener, the credentials and the one name the certificate offers.</summary>
    public static HysteriaNode Hysteria(JsonObject credentials)
    {
        var (host, data, request) = Open(credentials, "Hysteria 2");
        var entry = Metadata(data).FirstOrDefault() ?? throw new CredentialsException("credentials: Hysteria 2 metadata is empty");
        if (Port(entry) is not { } port)
        {
            throw new CredentialsException("credentials: Hysteria 2 port is missing or not a port");
        }
        // A pin that is present but malformed is refused outright, while an absent one leaves the
        // connection unpinned.
        var pin = Text(entry, "tls_pin") is not null
            ? Pin(entry) ?? throw new CredentialsException("credentials: Hysteria 2 tls_pin is not a SHA-256 pin")
            : null;
        var sni = Text(entry, "sni");
        // An sni that isn't a host name is dropped rather than refused, so the connection goes on
        // without one.
        if (sni is not null && !HostName().IsMatch(sni)) sni = null;
        // An explicit auth wins; only without it is the request's uuid required.
        return new HysteriaNode(host, port, Text(entry, "auth") ?? Uuid(request, "Hysteria 2"), Text(entry, "obfs_password"), pin, sni);
    }

    /// <summary>The parameters of an AmneziaWG profile taken off a connection handshake — its client side, the address the node assigned, and the obfuscation values it listens under.</summary>
    public static AmneziaWgConfig AmneziaWg(JsonObject credentials)
    {
        var (host, data, request) = Open(credentials, "AmneziaWG");
        // The private key is read from the request, failing that from the top level of the credentials.
        var privateKey = VpnCredentials.Text(request is null ? credentials : request, "private_key")
            ?? VpnCredentials.Text(credentials, "private_key")
            ?? throw new CredentialsException("credentials: private_key missing (AmneziaWG)");
        var key = Key(privateKey) ?? throw new CredentialsException("credentials: private_key is not a base64 WireGuard key");
        // Only IPv4 addresses are taken, with any prefix length cut off; the result always carries
        // /32.
        var addr = (data["addrs"] as JsonArray)?.Select(a => a is JsonValue v && v.TryGetValue(out string? s) ? s.Split('/')[0] : null)
            .FirstOrDefault(a => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new CredentialsException("credentials: AmneziaWG client address missing");
        var entry = Metadata(data).FirstOrDefault() ?? throw new CredentialsException("credentials: AmneziaWG metadata is empty");
        if (Port(entry) is not { } port)
        {
            throw new CredentialsException("credentials: AmneziaWG port is missing or not a port");
        }
        var peer = Text(entry, "public_key") is { } publicKey ? Key(publicKey) : null;
        if (peer is null)
        {
            throw new CredentialsException("credentials: the AmneziaWG peer key is not a WireGuard key");
        }
        var parameters = data["awg"] as JsonObject;
        // The eight values a handshake may carry, S before H, read from the metadata entry and failing that from `awg`.
        var values = new List<(string, string)>();
        foreach (var name in new[] { "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4" })
        {
            // The lower-case key is tried before the upper-case one in the entry, and awg is
            // matched case-insensitively.
            if ((entry[name.ToLowerInvariant()] ?? entry[name] ?? parameters?.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value) is { } node)
            {
                var ranged = name is ['S', ..];
                // S4 is bounded by 388 and S1 to S3 by 65535; H values take no bound and may be
                // low-high ranges.
                var ceiling = name == "S4" ? 388UL : 65535UL;
                var value = AwgValue(node, ranged ? ceiling : (ulong?)null)
                    ?? throw new CredentialsException($"credentials: AmneziaWG {name} is not a value the engine can take");
                values.Add((name, value));
            }
        }
        // Values that are absent are left out, so the list may have fewer than eight entries or
        // none.
        return new AmneziaWgConfig(key, addr + "/32", peer, host, port, values);
    }

    /// <summary>The name off a handshake that's safe as a tunnel device's name, or null when there isn't a sensible one.</summary>
    public static string? Network(JsonObject credentials)
    {
        var network = VpnCredentials.Text(credentials, "network");
        return network is not null && NetworkName().IsMatch(network) ? network : null;
    }

    /// <summary>Whether this is an IPv4 address outside the multicast, reserved, unspecified, loopback, private, link-local, CGNAT and benchmarking ranges.</summary>
    public static bool IsPublicIPv4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var bytes = ip.GetAddressBytes();
        return !(bytes[0] >= 224 || bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127 // multicast/reserved, unspecified, private, loopback
            || (bytes[0] == 169 && bytes[1] == 254) || (bytes[0] == 192 && bytes[1] == 168) // link-local, private
            || (bytes[0] == 100 && bytes[1] is >= 64 and <= 127) // CGNAT
            || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31) // private
            || (bytes[0] == 198 && bytes[1] is 18 or 19)); // benchmarking
    }

    // The node's first address, its decoded handshake data and the request it answered; any of those missing or malformed is refused.
    private static (string Host, JsonObject Data, JsonObject? Request) Open(JsonObject credentials, string kind)
    {
        if (credentials["connection_handshake"] is not JsonObject entry || entry["response"] is not JsonObject response)
        {
            throw new CredentialsException($"credentials: connection_handshake missing ({kind})");
        }
        var host = (response["addrs"] as JsonArray)?.FirstOrDefault() is JsonValue a && a.TryGetValue(out string? s) ? s : null;
        // An IP literal has to round-trip through ToString unchanged, so non-canonical forms and
        // IPv6 are refused; anything else must be a host name.
        if (host is null || !(IPAddress.TryParse(host, out var ip)
            ? ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == host : HostName().IsMatch(host)))
        {
            throw new CredentialsException($"credentials: the node's address is not an IPv4 address or a host name ({kind})");
        }
        if (VpnCredentials.Text(response, "data") is not { } encoded)
        {
            throw new CredentialsException($"credentials: connection_handshake data missing ({kind})");
        }
        JsonObject? data;
        try
        {
            // Standard padded base64 only; a valid payload that isn't a JSON object also ends up
            // as null and is refused.
            data = JsonNode.Parse(FromBase64String(encoded)) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            data = null;
        }
        // The request may be absent; callers that need the uuid fail later in Uuid.
        return (host, data ?? throw new CredentialsException($"credentials: connection_handshake data is not base64 JSON ({kind})"), entry["request"] as JsonObject);
    }

    /// <summary>An AmneziaWG value written as a JSON number or string — a decimal or, where no bound is given, a low-high range; with a bound, one number no greater than it.</summary>
    private static string? AwgValue(JsonNode? node, ulong? max)
    {
        // A JSON number is taken only as a non-negative integer that fits a ulong; strings are
        // trimmed before matching.
        var value = node is JsonValue v && v.TryGetValue(out ulong n) ? n.ToString(CultureInfo.InvariantCulture)
            : node is JsonValue w && w.TryGetValue(out string? s) ? s.Trim() : null;
        if (value is null || !AwgNumber().IsMatch(value))
        {
            return null;
        }
        var parts = value.Split('-');
        // The regex allows up to ten digits, so parsing into uint is what rejects values above
        // 4294967295.
        if (!uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var low))
        {
            return null;
        }
        // One number has to be in the range; a range, both ends, with the low one no greater.
        if (max is { } bound ? (parts.Length != 1 || low > bound) : parts.Length != 1 && (!uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var high) || low > high))
        {
            return null;
        }
        // The trimmed text is returned as written, so a range reaches the engine unchanged.
        return value;
    }

    // The dictionaries a node offered — everything under `metadata` that's one.
    private static IEnumerable<JsonObject> Metadata(JsonObject data) => data["metadata"] is JsonArray a ? a.OfType<JsonObject>() : [];

    // The request's uuid, at most 100 characters.
    private static string Uuid(JsonObject? request, string kind)
        => (request is null ? null : VpnCredentials.Text(request, "uuid")) is { Length: <= 100 } s ? s : throw new CredentialsException($"credentials: uuid missing ({kind})");

    // A string field of a metadata entry.
    private static string? Text(JsonObject o, string name) => VpnCredentials.Text(o, name);

    // A wire number — its JSON value or its decimal text.
    private static int? Int(JsonObject o, string name) => o[name] is JsonValue v
        && (v.TryGetValue(out int n) || (v.TryGetValue(out string? s) && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n)))
        ? n : null;

    // A port in 1..65535, however the node wrote it.
    private static int? Port(JsonObject o) => o["port"] is JsonValue v
        && (v.TryGetValue(out int n) || (v.TryGetValue(out string? s) && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n)))
        && n is > 0 and <= 65535
        ? n : null;

    // A SHA-256 pin in lower-case hexadecimal, colons already taken out.
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HexPin();

    // A DNS name: one to 253 characters, labels of letters, digits and hyphens (hyphen inside, not at either end), the last label starting with a letter.
    [GeneratedRegex(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)*[A-Za-z]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$")]
    private static partial Regex HostName();

    // Letters, digits and `_`, one to 40 of them.
    [GeneratedRegex("^[A-Za-z0-9_]{1,40}$")]
    private static partial Regex NetworkName();

    // An AmneziaWG decimal — one number, or two of them separated by a hyphen.
    [GeneratedRegex("^[0-9]{1,10}(-[0-9]{1,10})?$")]
    private static partial Regex AwgNumber();

    // A 32-byte key in base64 as WireGuard writes it (padded), returned back in that form — anything else is not one.
    private static string? Key(string base64)
    {
        var raw = new byte[48];
        // A 48-byte buffer leaves room for overlong input, and re-encoding gives canonical padded
        // base64.
        return TryFromBase64String(base64, raw, out var written) && written == 32 ? ToBase64String(raw, 0, 32) : null;
    }

    // The entry's tls_pin without colons and in lower case, when that is a SHA-256 pin.
    private static string? Pin(JsonObject entry) => Text(entry, "tls_pin")?.Replace(":", "", StringComparison.Ordinal).ToLowerInvariant() switch
    {
        { } p when HexPin().IsMatch(p) => p,
        _ => null,
    };
}
