/*
 * Builds a WireGuardConfig from a backend credential and renders it as wg-quick text or as a
 * binary block for the tunnel driver. Build reads the private key and the 58-byte payload through
 * the VpnCredentials helpers, re-encodes both keys as base64 and adds fixed DNS, allowed-IP and
 * keepalive values. ToDriverConfiguration parses those strings back into bytes at fixed offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garsator.Core.Credentials;

#nullable enable

/// <summary>A WireGuard tunnel configuration.</summary>
public sealed record WireGuardConfig(
    string PrivateKey,
    string Address,
    int ListenPort,
    IReadOnlyList<string> Dns,
    string PeerPublicKey,
    string Endpoint,
    string AllowedIPs,
    int PersistentKeepAlive)
{
    /// The configuration in wg-quick form.
    public string ToWgQuick() =>
        $"[Interface]\n" +
        $"PrivateKey = {PrivateKey}\n" +
        $"Address = {Address}\n" +
        $"ListenPort = {ListenPort}\n" +
        $"DNS = {string.Join(", ", Dns)}\n" +
        $"\n" +
        $"[Peer]\n" +
        $"PublicKey = {PeerPublicKey}\n" +
        $"AllowedIPs = {AllowedIPs}\n" +
        $"Endpoint = {Endpoint}\n" +
        $"PersistentKeepalive = {PersistentKeepAlive}\n";

    /// <summary>
    /// The binary configuration block for the tunnel driver: an interface header with the
    /// private key, one peer, and a 24-byte record per allowed network.
    /// </summary>
    public byte[] ToDriverConfiguration()
    {
        const uint Version = 10;
        const int PeerBase = 0x50;
        const int AllowedIpsOffset = 0xD8;

        var networks = AllowedIPs.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(System.Net.IPNetwork.Parse)
            .ToArray();
        var endpoint = System.Net.IPEndPoint.Parse(Endpoint);
        var buffer = new byte[AllowedIpsOffset + networks.Length * 24];

        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buffer, Version);
        // The key decodes straight into bytes 6 to 37. Because the span is only 32 bytes, a longer
        // key fails here instead of spilling into the next field.
        if (!Convert.TryFromBase64String(PrivateKey, buffer.AsSpan(6, 32), out var wrote) || wrote != 32)
            throw new CredentialsException("credentials: private_key is not a base64 WireGuard key");
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(72), 1);
        // The peer window starts at 0x50 and runs for 136 bytes, so it ends exactly at 0xD8, where
        // the allowed-IP records begin.
        var peer = buffer.AsSpan(PeerBase, 136);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(peer, 0x2D);
        if (!Convert.TryFromBase64String(PeerPublicKey, peer.Slice(0x8, 32), out wrote) || wrote != 32)
            throw new CredentialsException("credentials: the peer key is not a WireGuard key");
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(peer.Slice(0x48), (ushort)PersistentKeepAlive);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(peer.Slice(0x4C), 2); // AF_INET
        // Only the port is written big-endian, in network byte order, unlike the little-endian
        // fields around it.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(peer.Slice(0x4E), (ushort)endpoint.Port);
        endpoint.Address.TryWriteBytes(peer.Slice(0x50, 4), out wrote);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(peer.Slice(0x80), (uint)networks.Length);
        for (var n = 0; n < networks.Length; n++)
        {
            var record = buffer.AsSpan(AllowedIpsOffset + n * 24, 24);
            // Each record holds the base address from its start (4 bytes for IPv4, 16 for IPv6),
            // the family at 0x10 (23 for IPv6, otherwise 2) and the prefix length at 0x12.
            networks[n].BaseAddress.TryWriteBytes(record, out wrote);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(0x10),
                (ushort)(networks[n].BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 23 : 2));
            record[0x12] = (byte)networks[n].PrefixLength;
        }
        return buffer;
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so neither key
    /// appears in the text.
    /// </summary>
    public override string ToString() =>
        $"WireGuardConfig {{ Address = {Address}, Endpoint = {Endpoint}, ListenPort = {ListenPort} }}";
}

/// The one place the wire shape of a WireGuard credential is spelled out — the private key
/// from <c>connection_handshake.request</c> or the credentials themselves, and the 58-byte payload.
public static class WireGuardRecipe
{
    public static WireGuardConfig Build(JsonObject credentials)
    {
        // A key in the handshake request wins over the top-level fields. Text skips empty strings,
        // so an empty handshake key falls through to the next source.
        var privateKey = VpnCredentials.HandshakeRequest(credentials, "private_key")
                         ?? VpnCredentials.Text(credentials, "private_key", "privateKey")
                         ?? throw new CredentialsException("credentials: private_key missing");
        // The buffer is larger than 32 so that an oversized key still decodes and is then rejected
        // by the length check. The key is later re-encoded from exactly these 32 bytes.
        var key = new byte[64];
        if (!Convert.TryFromBase64String(privateKey, key, out var keyLength) || keyLength != 32)
            throw new CredentialsException("credentials: private_key is not a base64 WireGuard key");

        var payload = VpnCredentials.Base64(
            VpnCredentials.Text(credentials, "payload") ?? throw new CredentialsException("credentials: payload missing"),
            n => $"credentials: payload is {n} bytes, expected {VpnCredentials.PayloadLength}",
            VpnCredentials.PayloadLength);

        // The port is read big-endian from bytes 24 and 25, so 0xCA 0x6C gives 51820. The same
        // value is used as ListenPort and in Endpoint.
        var port = VpnCredentials.Port(payload, 24);
        // These are bytes 26 to 57, which the fixed 58-byte length check guarantees are exactly 32
        // bytes.
        var peerKey = payload[26..];
        return new WireGuardConfig(
            PrivateKey: Convert.ToBase64String(key, 0, 32),
            Address: $"{VpnCredentials.Ipv4(payload, 0)}/32",
            ListenPort: port,
            Dns: VpnCredentials.DnsServers,
            PeerPublicKey: Convert.ToBase64String(peerKey),
            Endpoint: $"{VpnCredentials.Ipv4(payload, 20)}:{port}",
            AllowedIPs: VpnCredentials.AllowedIPs,
            PersistentKeepAlive: VpnCredentials.PersistentKeepAlive);
    }
}
