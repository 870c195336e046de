using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garsator.Core.Credentials;

#nullable enable

/// <summary>
/// Protocol identifiers cross a boundary as text, and spreading "WIREGUARD"-comparisons
/// through the client is how a case difference becomes two representations of one thing.
/// <see cref="VpnProtocol"/> is the domain's own; the wire form exists in exactly one place.
/// </summary>
public static class VpnProtocols
{
    /// Null for a spelling that isn't one — the caller decides what that means.
    public static VpnProtocol? Parse(string? raw) => raw?.ToUpperInvariant() switch
    {
        "WIREGUARD" => VpnProtocol.WireGuard,
        "V2RAY" => VpnProtocol.V2Ray,
        "XRAY" => VpnProtocol.Xray,
        "HYSTERIA2" => VpnProtocol.Hysteria2,
        "AMNEZIAWG" => VpnProtocol.AmneziaWG,
        _ => null,
    };

    /// <summary>
    /// Every value without its own arm, V2Ray included, is written as "V2RAY".
    /// </summary>
    public static string ToWire(this VpnProtocol protocol) => protocol switch
    {
        VpnProtocol.WireGuard => "WIREGUARD",
        VpnProtocol.Xray => "XRAY",
        VpnProtocol.Hysteria2 => "HYSTERIA2",
        VpnProtocol.AmneziaWG => "AMNEZIAWG",
        _ => "V2RAY",
    };

    /// Protocols newer than WireGuard and V2Ray.
    public static bool IsNewer(this VpnProtocol protocol) =>
        protocol is VpnProtocol.Xray or VpnProtocol.Hysteria2 or VpnProtocol.AmneziaWG;
}

public sealed class CredentialsException(string message) : Exception(message);

/// <summary>
/// Shared values and helpers for reading the credentials the backend hands out.
/// </summary>
public static class VpnCredentials
{
    public const string TunnelName = "dVPN tunnel";

    public const string AllowedIPs = "0.0.0.0/0, ::/0";
    public const int PersistentKeepAlive = 25;

    /// WireGuard's payload: 4 IPv4 address, endpoint IPv4 at 20, port at 24 and the
    /// peer's public key from 26. V2Ray's: 4 IPv4 + 2 port + <see cref="XrayRecipe"/>'s
    /// network code.
    public const int PayloadLength = 58;
    /// <summary>
    /// 4 address bytes, 2 port bytes and 1 network-code byte.
    /// </summary>
    public const int XrayPayloadLength = 7;

    public static readonly IReadOnlyList<string> DnsServers = ["1.1.1.1", "1.0.0.1"];

    /// <summary>
    /// Returns the value of the first name that holds a non-empty string. Numbers, booleans,
    /// objects and empty text count as absent, and no match gives null.
    /// </summary>
    internal static string? Text(JsonObject credentials, params string[] names)
    {
        foreach (var name in names)
        {
            if (credentials[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0)
                return text;
        }
        return null;
    }

    internal static string? HandshakeRequest(JsonObject credentials, string name)
    {
        if (credentials["connection_handshake"] is not JsonObject handshake
            || handshake["request"] is not JsonObject request)
            return null;
        return Text(request, name);
    }

    /// <summary>
    /// Text that won't decode is reported as 0 bytes through wrongLength. A decoded length other
    /// than expected is reported as that length.
    /// </summary>
    internal static byte[] Base64(string text, Func<int, string> wrongLength, int expected)
    {
        // Leaves room for the decoded bytes plus slack: a 58-byte payload is 80 characters, which
        // gives a 63-byte buffer.
        var buffer = new byte[text.Length * 3 / 4 + 3];
        if (!Convert.TryFromBase64String(text, buffer, out var written))
            throw new CredentialsException(wrongLength(0));
        if (written != expected)
            throw new CredentialsException(wrongLength(written));
        return buffer[..written];
    }

    internal static string Ipv4(byte[] b, int at) => $"{b[at]}.{b[at + 1]}.{b[at + 2]}.{b[at + 3]}";

    /// <summary>
    /// Big-endian: bytes 0x1F, 0x90 give 8080.
    /// </summary>
    internal static int Port(byte[] b, int at) => (b[at] << 8) | b[at + 1];
}
