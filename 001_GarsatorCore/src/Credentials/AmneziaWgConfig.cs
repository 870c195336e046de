using System.Globalization;
using System.Net;
using Garsator.Core.Watchdog;

namespace Garsator.Core.Credentials;

/// <summary>
/// The parameters of one AmneziaWG profile, in the shapes the engines take them in: a wg-quick file and a UAPI set block.
/// </summary>
public sealed record AmneziaWgConfig(string PrivateKey, string Address, string PeerPublicKey, string Host, int Port,
    IReadOnlyList<(string Name, string Value)> Obfuscation)
{
    // Amnezia's junk values, written ahead of the handshake's own.
    public static readonly IReadOnlyList<(string, string)> Junk =
        [("Jc", "4"), ("Jmin", "64"), ("Jmax", "256")];

    // Junk and the handshake's values together, or nothing when the handshake sent none.
    private IEnumerable<(string, string)> Interface => Obfuscation.Count is 0 ? [] : Junk.Concat(Obfuscation);

    /// <summary>The wg-quick file for amneziawg-go.</summary>
    public string ToAwgQuick(IPAddress endpoint)
    {
        var lines = new System.Text.StringBuilder();
        lines.Append("[Interface]\n");
        lines.Append("PrivateKey = ").Append(PrivateKey).Append('\n');
        lines.Append("Address = ").Append(Address).Append('\n');
        lines.Append("DNS = ").Append(string.Join(", ", VpnCredentials.DnsServers)).Append('\n');
        foreach (var (name, value) in Interface)
        {
            lines.Append(name).Append(" = ").Append(value).Append('\n');
        }
        lines.Append('\n');
        lines.Append("[Peer]\n");
        lines.Append("PublicKey = ").Append(PeerPublicKey).Append('\n');
        // All IPv4 and IPv6 traffic is routed through the tunnel.
        lines.Append("AllowedIPs = ").Append(VpnCredentials.AllowedIPs).Append('\n');
        lines.Append("Endpoint = ").Append(new IPEndPoint(endpoint, Port)).Append('\n');
        lines.Append("PersistentKeepalive = ").Append(VpnCredentials.PersistentKeepAlive).Append('\n');
        return lines.ToString();
    }

    /// <summary>The UAPI set block a running engine is handed.</summary>
    public string ToUapiSet(IPAddress endpoint)
    {
        var set = new System.Text.StringBuilder("set=1\n");
        // UAPI takes keys as lower-case hexadecimal; the stored keys were already checked as
        // base64 by Key.
        set.Append("private_key=").Append(Hex(PrivateKey)).Append('\n');
        foreach (var (name, value) in Interface)
        {
            set.Append(name.ToLowerInvariant()).Append('=').Append(value).Append('\n');
        }
        // replace_peers comes before public_key so the peer that follows replaces any existing
        // ones rather than being added.
        set.Append("replace_peers=true\n");
        set.Append("public_key=").Append(Hex(PeerPublicKey)).Append('\n');
        set.Append("endpoint=").Append(new IPEndPoint(endpoint, Port)).Append('\n');
        set.Append("persistent_keepalive_interval=").Append(VpnCredentials.PersistentKeepAlive).Append('\n');
        // Must come after public_key, since allowed_ip lines belong to the current peer.
        set.Append("replace_allowed_ips=true\n");
        // Each prefix on its own line.
        foreach (var prefix in VpnCredentials.AllowedIPs.Split(',', StringSplitOptions.TrimEntries))
        {
            set.Append("allowed_ip=").Append(prefix).Append('\n');
        }
        // A blank line ends the UAPI set operation.
        set.Append('\n');
        return set.ToString();
    }

    // A WireGuard key as the engine takes it — base64 in the credentials, hexadecimal in the UAPI.
    private static string Hex(string base64) => Convert.ToHexStringLower(Convert.FromBase64String(base64));

    /// <summary>
    /// Byte counters and the time of the last handshake off a UAPI read. A nonzero errno, or a block missing either
    /// counter, gives none.
    /// </summary>
    public static WireGuardStats? ParseStats(string uapi)
    {
        ulong? rx = null, tx = null;
        // A block without last_handshake_time_sec reports 0, meaning no handshake.
        var handshake = 0L;
        foreach (var line in uapi.Split('\n'))
        {
            var cut = line.IndexOf('=');
            // Only the first '=' splits, so values may contain '='; a line without one gets an
            // empty value.
            var (name, value) = cut > 0 ? (line[..cut], line[(cut + 1)..]) : (line, "");
            // An errno of 0 is allowed through; any other value gives no stats even when counters
            // came earlier.
            if (name == "errno" && value != "0")
            {
                return null;
            }
            // Counters that don't parse are ignored, and a later line overwrites an earlier one.
            if (name == "rx_bytes" && ulong.TryParse(value, CultureInfo.InvariantCulture, out var r))
            {
                rx = r;
            }
            else if (name == "tx_bytes" && ulong.TryParse(value, CultureInfo.InvariantCulture, out var t))
            {
                tx = t;
            }
            else if (name == "last_handshake_time_sec" && long.TryParse(value, CultureInfo.InvariantCulture, out var h))
            {
                handshake = h;
            }
        }
        return rx is { } received && tx is { } sent ? new WireGuardStats(received, sent, handshake) : null;
    }

    // Keys stay out of the text form.
    public override string ToString()
        => $"AmneziaWgConfig {{ Address = {Address}, Endpoint = {Host}:{Port}, {Obfuscation.Count} obfuscation values }}";
}
